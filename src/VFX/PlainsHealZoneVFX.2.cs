/*
 * Spawns heal zones and heals the local player while they stand near one. Show reads radius, tick
 * percent and heal duration from the owner's meteor_fall phase parameters, then records a Zone
 * with its expiry. Its visuals come from a bundle prefab or from a fallback disc and rings,
 * animated by VisualRoutine on the owner. A single HealDriver object, created on demand, polls
 * every frame: Inside prunes expired or ownerless zones and tests the player's position. Tick
 * percent and heal duration are shared statics, so the latest Show sets them for every zone.
 */
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    // Meteor heal zone for Yagluth: a green pool at the boss's phase target that heals the
    // local player standing in it. The zone lives for the given seconds; once the player has
    // been inside, healing continues for healSeconds after the last time they were inside.
    // Healing ticks once per second (percent of max health); a target effect is attached to
    // the player every 2.5s while healing.
    internal static class PlainsHealZoneVFX
    {
        /// <summary>
        /// Root is used only to destroy the visuals in ClearFor; containment uses Pos, Radius and
        /// the height band alone.
        /// </summary>
        private sealed class Zone { internal Vector3 Pos; internal float Expire, Radius;
            internal BossPhaseController Owner; internal GameObject Root; }

        private const float PrefabRadius = 4f;
        private const float HeightRange = 3f;
        private const float SurfaceOffset = 0.12f;
        private const float FadeIn = 0.3f;
        private const float FadeOut = 0.6f;
        private const float TargetFxLife = 2.8f;

        private static readonly System.Collections.Generic.List<Zone> Zones = new System.Collections.Generic.List<Zone>();
        /// <summary>
        /// Shared by all zones and overwritten on each Show; these defaults apply until the first
        /// call.
        /// </summary>
        private static float _tickPercent = 0.04f, _healSeconds = 10f;

        internal static GameObject Show(BossPhaseController owner, Vector3 pos, float seconds)
        {
            if (owner == null || seconds <= 0f) return null;
            // Missing keys fall back to a radius of 4, 4% per tick and 10 heal seconds.
            var cfg = owner.PhaseParams("meteor_fall");
            return Show(owner, pos, seconds,
                (float)Rift.Config.RiftJson.GetNum(cfg, "healRadius", 4.0),
                (float)Rift.Config.RiftJson.GetNum(cfg, "healTickPercent", 0.04),
                (float)Rift.Config.RiftJson.GetNum(cfg, "healSeconds", 10));
        }

        internal static GameObject Show(BossPhaseController owner, Vector3 pos, float seconds,
            float healRadius, float tickPercent, float healSeconds)
        {
            if (owner == null || seconds <= 0f) return null;
            // The radius is floored at 0.5 and the heal duration at 1s, while the tick percent is
            // taken as given. pos is snapped to the surface, and the zone expires seconds after
            // now.
            float R = Mathf.Max(0.5f, healRadius);
            _tickPercent = tickPercent;
            _healSeconds = Mathf.Max(1f, healSeconds);
            pos = PlainsRotaryVFX.SurfacePoint(pos);
            var z = new Zone { Pos = pos, Expire = Time.time + seconds, Radius = R, Owner = owner };
            // Numeric containment only (radius + height band, see Inside).
            Zones.Add(z);
            // Only one driver exists at a time. It destroys itself when no zones and no heal time
            // remain, and is recreated here on the next Show.
            if (_driver == null)
            {
                var go = new GameObject("Rift_HealZoneDriver");
                _driver = go.AddComponent<HealDriver>();
            }

            var root = new GameObject("Rift_HealZone");
            z.Root = root;
            root.transform.position = pos + Vector3.up * 0.12f;
            MeshRenderer[] discs = null;
            var bundle = PlainsBundle.Get("Plains_HealZone");
            if (bundle != null)
            {
                var fx = UnityEngine.Object.Instantiate(bundle, root.transform);
                fx.transform.localPosition = Vector3.zero;
                // The prefab matches a 4-unit radius, so it is scaled by R/4; R 6 gives 1.5. The
                // renderers under its Disc child receive the fade through a property block.
                fx.transform.localScale = Vector3.one * (R / 4f);
                var disc = fx.transform.Find("Disc");
                if (disc != null) discs = disc.GetComponentsInChildren<MeshRenderer>(true);
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            LineRenderer[] rings = null;
            bool bundleReady = bundle != null;
            // Without the bundle prefab, a fill disc and three rings are built. Fill and rim are
            // scaled to R, the inner ring to 60% of R, and the pulse ring is scaled each frame by
            // VisualRoutine. VisualRoutine addresses the rings by index, so the order rim, inner,
            // pulse matters.
            if (!bundleReady)
            {
                var fill = new GameObject("fill");
                fill.transform.SetParent(root.transform, false);
                fill.transform.localScale = new Vector3(R, 1f, R);
                fill.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
                var fillMr = fill.AddComponent<MeshRenderer>();
                fillMr.sharedMaterial = PlainsVFX.LineMat();
                discs = new[] { fillMr };
                var rim = PlainsVFX.NewRing(root.transform, "rim", 0.25f, Green);
                rim.transform.localScale = new Vector3(R, 1f, R);
                var inner = PlainsVFX.NewRing(root.transform, "inner", 0.15f, Cyan);
                inner.transform.localScale = new Vector3(R * 0.6f, 1f, R * 0.6f);
                var pulse = PlainsVFX.NewRing(root.transform, "pulse", 0.2f, Cyan);
                rings = new[] { rim, inner, pulse };
            }
            // The coroutine runs on the owner, so it stops if the owner is destroyed or disabled.
            // The root is also scheduled for destruction 1.5s after the zone ends.
            owner.StartCoroutine(VisualRoutine(root, discs, rings, R, seconds, bundleReady));
            UnityEngine.Object.Destroy(root, seconds + 1.5f);
            return root;
        }

        /// <summary>
        /// Removes this owner's zones and their visuals, iterating backwards so RemoveAt skips
        /// nothing. Heal time the driver has already granted to the player is kept.
        /// </summary>
        internal static void ClearFor(BossPhaseController owner)
        {
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                if (Zones[i].Owner != owner) continue;
                if (Zones[i].Root != null) UnityEngine.Object.Destroy(Zones[i].Root);
                Zones.RemoveAt(i);
            }
        }

        // Living zone visuals. Colors/particles only; healing state and the
        // local-player target FX come from the HealDriver component.
        private static readonly Color Green = new Color(0.35f, 1f, 0.6f, 1f);
        private static readonly Color Cyan = new Color(0.3f, 0.9f, 0.95f, 1f);
        private static System.Collections.IEnumerator VisualRoutine(GameObject root,
            MeshRenderer[] discs, LineRenderer[] rings, float radius, float seconds, bool bundle)
        {
            var block = new MaterialPropertyBlock();
            bool stopped = false;
            for (float t = 0f; t < seconds && root != null; t += Time.deltaTime)
            {
                // Visual-only pulse: fade in/out and a breathing alpha. The contact radius
                // never changes because containment is numeric, not collider-based.
                float alpha = Mathf.Min(Mathf.Clamp01(t / 0.3f), Mathf.Clamp01((seconds - t) / 0.6f));
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 3f);
                if (discs != null)
                {
                    // Bundle discs get only the fade alpha on white. The fallback fill also
                    // breathes, between 0.22 and 0.35 times the fade.
                    block.SetColor("_Color", bundle ? new Color(1f, 1f, 1f, alpha)
                        : new Color(Green.r, Green.g, Green.b, (0.22f + 0.13f * pulse) * alpha));
                    foreach (var mr in discs) if (mr != null) mr.SetPropertyBlock(block);
                }
                if (rings != null)
                {
                    rings[0].startColor = rings[0].endColor = new Color(Green.r, Green.g, Green.b, 0.9f * alpha);
                    rings[1].startColor = rings[1].endColor = new Color(Cyan.r, Cyan.g, Cyan.b, (0.5f + 0.3f * pulse) * alpha);
                    // The pulse ring grows from zero to the full radius every 1/0.6 ≈ 1.67s and
                    // fades as it grows.
                    float p = Mathf.Repeat(t * 0.6f, 1f);
                    rings[2].transform.localScale = new Vector3(radius * p, 1f, radius * p);
                    rings[2].startColor = rings[2].endColor = new Color(Cyan.r, Cyan.g, Cyan.b, (1f - p) * 0.8f * alpha);
                }
                // Emission stops once, in the final 0.6s, so existing particles can die out during
                // the fade.
                if (!stopped && seconds - t < 0.6f)
                {
                    stopped = true;
                    foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                yield return null;
            }
            // Removes the visuals as soon as the duration elapses, ahead of the scheduled destroy.
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        // Player-side target FX: "Plains_HealTarget" when available, else Valheim's
        // vfx_HealthUpgrade - parented to the local player for TargetFxLife seconds.
        internal static void AttachTargetFx(Player local)
        {
            // The sound plays first, even when no visual prefab ends up usable. Only the fallback
            // prefab is checked for a ZNetView and skipped if it has one.
            PlayHealSfx(local);
            var prefab = PlainsBundle.Get("Plains_HealTarget");
            if (prefab == null)
            {
                prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_HealthUpgrade") : null;
                if (prefab != null && prefab.GetComponentInChildren<ZNetView>(true) != null) return;
            }
            if (prefab == null) return;
            var fx = UnityEngine.Object.Instantiate(prefab, local.transform.position, Quaternion.identity);
            fx.transform.SetParent(local.transform, true);
            UnityEngine.Object.Destroy(fx, TargetFxLife);
        }

        // Heal sound attached to the local player. Skipped if the prefab is missing or
        // carries a network view.
        private const string HealSfx = "sfx_Potion_health_large";
        private const float HealSfxLife = 4f;
        private static void PlayHealSfx(Player local)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(HealSfx) : null;
            if (prefab == null || prefab.GetComponentInChildren<ZNetView>(true) != null) return;
            // Spawned locally and parented so it follows the player, then destroyed after 4s.
            var sfx = UnityEngine.Object.Instantiate(prefab, local.transform.position, Quaternion.identity);
            sfx.transform.SetParent(local.transform, true);
            UnityEngine.Object.Destroy(sfx, HealSfxLife);
        }

        /// <summary>
        /// Set when the driver is created, and cleared by OnDestroy only if it still points at that
        /// instance.
        /// </summary>
        private static HealDriver _driver;
        private sealed class HealDriver : MonoBehaviour
        {
            /// <summary>
            /// _hotUntil is when healing stops; _nextTick and _nextFx are the times of the next
            /// heal and the next target effect.
            /// </summary>
            private float _hotUntil, _nextTick, _nextFx;
            private void Update()
            {
                float now = Time.time;
                Player p = Player.m_localPlayer;
                bool alive = p != null && !p.IsDead();
                bool inside = false;
                // Inside is also called when the player is dead or absent, so expired zones keep
                // being pruned; the heal window is cancelled in that case.
                if (alive) inside = PlainsHealZoneVFX.Inside(p.transform.position, now);
                else { PlainsHealZoneVFX.Inside(Vector3.zero, now); _hotUntil = 0f; /* prune dead zones */ }
                if (inside)
                {
                    // Entering after the window has lapsed heals and shows the effect at once,
                    // while re-entering during it keeps the current cadence. Each frame inside
                    // pushes the window to now plus heal seconds: leaving at 20s with 10 heal
                    // seconds heals until 30s.
                    if (now >= _hotUntil) { _nextTick = now; _nextFx = now; }
                    _hotUntil = now + PlainsHealZoneVFX._healSeconds;
                }
                if (alive && now < _hotUntil)
                {
                    if (now >= _nextTick)
                    {
                        _nextTick = now + 1f;
                        // At 4% with max health 200, each tick heals 8.
                        p.Heal(p.GetMaxHealth() * PlainsHealZoneVFX._tickPercent, true);
                    }
                    if (now >= _nextFx) { _nextFx = now + 2.5f; PlainsHealZoneVFX.AttachTargetFx(p); }
                }
                else if (PlainsHealZoneVFX.Zones.Count == 0 && now >= _hotUntil)
                    UnityEngine.Object.Destroy(gameObject);
            }
            private void OnDestroy() { if (PlainsHealZoneVFX._driver == this) PlainsHealZoneVFX._driver = null; }
        }

        /// <summary>
        /// Zones are scanned backwards so expired or ownerless ones can be removed mid-scan; after
        /// a hit, the loop continues only to prune. Containment is a horizontal circle plus a
        /// 3-unit vertical band around the surface point. With radius 4 and the player at dx 3, dz
        /// 3, 18 &gt; 16, so the player is outside.
        /// </summary>
        private static bool Inside(Vector3 pos, float now)
        {
            bool any = false;
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                var z = Zones[i];
                if (z.Owner == null || now >= z.Expire) { Zones.RemoveAt(i); continue; }
                if (any) continue;
                float dx = pos.x - z.Pos.x, dz = pos.z - z.Pos.z;
                if (dx * dx + dz * dz <= z.Radius * z.Radius && Mathf.Abs(pos.y - z.Pos.y) <= 3f) any = true;
            }
            return any;
        }
    }
}
