/*
 * Tracks safe circles and what they do for the local player. Show records a Circle and starts a
 * countdown, a heal coroutine and a fading visual. IsProtected and OverlapsCircle query the shared
 * static Circles list. That list also holds shield entries from AddShieldProtection, which have no
 * visuals. _countEnd and _lastHeal are static, so overlapping circles share one countdown and heal
 * at most once per tick.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    // 안심 원: 경고 카운트다운, 원 안 회복, 피해 보호 판정.
    internal static class PlainsSafeCircleVFX
    {
        /// <summary>
        /// Shield marks entries from AddShieldProtection, so RemoveShieldProtection never removes a
        /// normal safe circle.
        /// </summary>
        private sealed class Circle
        {
            internal Vector3 Pos;
            internal float Expire;
            internal float Radius;
            internal BossPhaseController Owner;
            internal bool Shield;
        }

        private static readonly Color Blue = new Color(0.3f, 0.65f, 1f);
        private static readonly List<Circle> Circles = new List<Circle>();
        /// <summary>
        /// Vertical tolerance, in metres, for the heal and protection checks.
        /// </summary>
        private const float HeightRange = 3f;
        private const float FadeIn = 0.3f;
        private const float FadeOut = 0.5f;
        private const float FxInterval = 2.5f;
        /// <summary>
        /// While Time.time is before this, new countdowns are not started.
        /// </summary>
        private static float _countEnd;
        /// <summary>
        /// Shared by every heal coroutine, so overlapping circles cannot stack their healing.
        /// </summary>
        private static float _lastHeal;

        // 프리팹의 링/빔은 반경 2.5 m 기준으로 만들어졌다.
        private const float PrefabBaseRadius = 2.5f;

        internal static GameObject Show(BossPhaseController owner, int id, Vector3 pos, float seconds,
            float radiusOverride = 0f)
        {
            // A duration of zero or less creates nothing.
            if (owner == null || seconds <= 0f) return null;
            Dictionary<string, object> v = owner.PhaseParams("volcano_field");
            // The override is used when it is positive. Both paths are floored at 0.5 m.
            float radius = radiusOverride > 0f ? Mathf.Max(0.5f, radiusOverride)
                : Mathf.Max(0.5f, (float)RiftJson.GetNum(v, "safeCircleRadius", 2.5));
            Circle circle = new Circle { Pos = pos, Expire = Time.time + seconds, Radius = radius, Owner = owner };
            Circles.Add(circle);

            // The countdown length comes from safeCircleLeadSeconds and does not depend on the
            // circle's lifetime.
            StartCountdown(owner, pos, (float)RiftJson.GetNum(v, "safeCircleLeadSeconds", 5.0));

            // Fraction of max health per second; the default 0.04 is 4%.
            float healPct = (float)RiftJson.GetNum(v, "safeCircleHealPercentPerSecond", 0.04);
            float tick = Mathf.Max(0.1f, (float)RiftJson.GetNum(v, "safeCircleHealTickSeconds", 0.5));
            if (healPct > 0f) owner.StartCoroutine(HealRoutine(owner, circle, healPct, tick));

            GameObject root = new GameObject("Rift_SafeCircle");
            root.transform.position = pos + Vector3.up * 0.1f;
            MeshRenderer[] discs = null;
            GameObject bundlePrefab = PlainsBundle.Get("Plains_SafeCircle");
            if (bundlePrefab != null)
            {
                GameObject go = Object.Instantiate(bundlePrefab, root.transform);
                go.transform.localPosition = Vector3.zero;
                Transform disc = go.transform.Find("Disc");
                if (disc == null)
                    Object.Destroy(go);
                else
                {
                    disc.localScale = new Vector3(radius, 1f, radius);
                    // The prefab is built for a 2.5 m radius. For example, a radius of 5 gives
                    // grow=2, which widens Beam and Motes on x and z but keeps their height.
                    float grow = radius / PrefabBaseRadius;
                    foreach (string name in new[] { "Beam", "Motes" })
                    {
                        Transform t = go.transform.Find(name);
                        if (t != null)
                            t.localScale = new Vector3(t.localScale.x * grow, t.localScale.y,
                                t.localScale.z * grow);
                    }
                    discs = disc.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                }
            }
            // True only when a Disc child was found; FadeRoutine tints the two cases differently.
            bool bundleOk = discs != null;
            if (!bundleOk)
            {
                GameObject fill = new GameObject("fill");
                fill.transform.SetParent(root.transform, false);
                fill.transform.localScale = new Vector3(radius, 1f, radius);
                fill.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
                MeshRenderer r = fill.AddComponent<MeshRenderer>();
                r.sharedMaterial = PlainsVFX.LineMat();
                discs = new[] { r };
                LineRenderer rim = PlainsVFX.NewRing(root.transform, "rim", 0.25f, new Color(0.6f, 0.85f, 1f, 0.95f));
                rim.transform.localScale = new Vector3(radius, 1f, radius);
            }
            owner.StartCoroutine(FadeRoutine(root, discs, seconds, bundleOk));
            // Destroyed one second after the fade ends; FadeRoutine stops by itself once the root
            // is gone.
            Object.Destroy(root, seconds + 1f);
            return root;
        }

        // 아레나 안의 로컬 플레이어에게 카운트다운을 보여 준다.
        private static void StartCountdown(BossPhaseController owner, Vector3 pos, float lead)
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || lead <= 0f || Time.time < _countEnd) return;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(pos);
            // Skips players more than 2 m outside the arena floor radius, measured horizontally.
            if (arena == null || SwampSkillCommon.Horizontal(local.transform.position, arena.transform.position)
                               > arena.FloorRadius + 2f) return;
            _countEnd = Time.time + lead;
            owner.StartCoroutine(CountdownRoutine(owner, _countEnd));
        }

        private static IEnumerator CountdownRoutine(BossPhaseController owner, float endTime)
        {
            int last = 0;
            while (owner != null && Time.time < endTime)
            {
                Player local = Player.m_localPlayer;
                if (local == null || local.IsDead()) yield break;
                // Whole seconds left, rounded up. With a 5 s lead, the first change shows the
                // banner caption in place of "5", then 4, 3, 2, 1 appear as center messages.
                int n = Mathf.CeilToInt(endTime - Time.time);
                if (n >= 1 && n != last)
                {
                    bool caption = last == 0;
                    string text = caption ? RiftPlainsTexts.Get("rift_volcano_warn") : n.ToString();
                    last = n;
                    if (caption)
                        RiftCenterBanner.Show(text, 5f, false);
                    else
                        local.Message(MessageHud.MessageType.Center, text);
                }
                yield return null;
            }
        }

        // 안심 원 안에서 틱마다 회복 + 주기적 힐 FX.
        private static IEnumerator HealRoutine(BossPhaseController owner, Circle c, float percentPerSecond, float tick)
        {
            // Starting at 0 makes the first successful heal show the effect.
            float nextFx = 0f;
            while (owner != null && Time.time < c.Expire)
            {
                // Waits one tick first, so no heal happens at the moment the circle appears.
                yield return new WaitForSeconds(tick);
                Player local = Player.m_localPlayer;
                if (owner == null || local == null || local.IsDead()) yield break;
                // The 0.9 factor allows small timing jitter while still skipping a tick that
                // another circle has already healed.
                if (Time.time >= c.Expire || Time.time - _lastHeal < tick * 0.9f) continue;
                Vector3 pos = local.transform.position;
                float dx = pos.x - c.Pos.x;
                float dz = pos.z - c.Pos.z;
                // A cylinder test: inside the radius horizontally and within 3 m vertically.
                if (dx * dx + dz * dz > c.Radius * c.Radius || Mathf.Abs(pos.y - c.Pos.y) > HeightRange) continue;
                _lastHeal = Time.time;
                // Heal per tick is max health × percent × tick. For example, 200 × 0.04 × 0.5
                // gives 4 HP per tick, or 8 HP per second.
                local.Heal(local.GetMaxHealth() * percentPerSecond * tick, false);
                // The target effect plays at most once every 2.5 s.
                if (Time.time >= nextFx)
                {
                    nextFx = Time.time + FxInterval;
                    PlainsHealZoneVFX.AttachTargetFx(local);
                }
            }
        }

        // 서서히 켜졌다 꺼진다.
        private static IEnumerator FadeRoutine(GameObject root, MeshRenderer[] discs, float seconds, bool bundle)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            for (float t = 0f; t < seconds && root != null; t += Time.deltaTime)
            {
                // Alpha is the lower of the fade-in and fade-out ramps. For example, with a 10 s
                // circle, t=0.15 gives 0.5 and t=9.75 gives 0.5.
                float a = Mathf.Min(Mathf.Clamp01(t / FadeIn), Mathf.Clamp01((seconds - t) / FadeOut));
                float pulse = 0.85f + 0.15f * Mathf.Sin(t * 5f);
                // The bundle prefab only gets its alpha changed. The fallback disc is blue,
                // peaking at 35% opacity with a slow pulse.
                block.SetColor("_Color", bundle
                    ? new Color(1f, 1f, 1f, a)
                    : new Color(Blue.r, Blue.g, Blue.b, 0.35f * a * pulse));
                foreach (MeshRenderer r in discs)
                    if (r != null) r.SetPropertyBlock(block);
                yield return null;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. After a hit it keeps going only to
        /// prune expired or ownerless entries, shields included.
        /// </summary>
        internal static bool IsProtected(Vector3 pos)
        {
            if (Circles.Count == 0) return false;
            float now = Time.time;
            bool hit = false;
            for (int i = Circles.Count - 1; i >= 0; i--)
            {
                Circle c = Circles[i];
                if (c.Owner == null || now >= c.Expire) { Circles.RemoveAt(i); continue; }
                if (hit) continue;
                float dx = pos.x - c.Pos.x;
                float dz = pos.z - c.Pos.z;
                hit = dx * dx + dz * dz <= c.Radius * c.Radius && Mathf.Abs(pos.y - c.Pos.y) <= HeightRange;
            }
            return hit;
        }

        /// <summary>
        /// Also counts expired entries that IsProtected has not pruned yet.
        /// </summary>
        internal static bool AnyActive
        {
            get { return Circles.Count > 0; }
        }

        /// <summary>
        /// Skips stale entries without removing them. extra widens each radius, and the check is
        /// horizontal only, with no height test.
        /// </summary>
        internal static bool OverlapsCircle(Vector3 pos, float extra)
        {
            float now = Time.time;
            foreach (Circle c in Circles)
            {
                if (c.Owner == null || now >= c.Expire) continue;
                float dx = pos.x - c.Pos.x;
                float dz = pos.z - c.Pos.z;
                float r = c.Radius + extra;
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces any earlier shield from the same owner; a radius of zero or less is ignored.
        /// </summary>
        internal static void AddShieldProtection(BossPhaseController owner, Vector3 pos, float radius, float seconds)
        {
            if (owner == null || radius <= 0f) return;
            RemoveShieldProtection(owner);
            Circles.Add(new Circle
                { Pos = pos, Expire = Time.time + seconds, Radius = radius, Owner = owner, Shield = true });
        }

        internal static void RemoveShieldProtection(BossPhaseController owner)
        {
            Circles.RemoveAll(c => c.Shield && c.Owner == owner);
        }

        /// <summary>
        /// Removes both the owner's safe circles and its shield entries.
        /// </summary>
        internal static void ClearFor(BossPhaseController owner)
        {
            Circles.RemoveAll(c => c.Owner == owner);
        }
    }
}
