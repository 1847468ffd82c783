/*
 * Keeps a list of timed circular heal zones and heals the local player while standing in one. Show
 * records a zone's ground position, radius, expiry and owning boss, makes sure one shared
 * HealDriver exists, and optionally builds a fading visual animated by a coroutine on the owner.
 * Each frame the driver asks Inside whether the player is in any zone, which also prunes expired
 * zones and those whose owner is gone. Entering starts healing that repeats every second and lasts
 * healSeconds after the player last stood inside. The heal rate and duration are shared statics,
 * so the most recent Show sets them for all zones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rift.Boss;
using Rift.Config;

namespace Rift.VFX
{
    /// <summary>
    /// 着弾位置に展開される緑〜水色のヒールゾーン。半径は既定4m、高さ方向の判定幅3m。
    /// 回復はローカルプレイヤーが生存している間のみ。
    /// 見た目はbundleの「Plains_HealZone」を使い、無ければ手続きの円盤＋リングで代替する。
    /// 地面に沈まないよう0.12m持ち上げて表示する（判定位置は変更しない）。
    /// </summary>
    internal static class PlainsHealZoneVFX
    {
        private static readonly Color Green = new Color(0.35f, 1f, 0.6f, 1f);
        private static readonly Color Cyan = new Color(0.3f, 0.9f, 0.95f, 1f);
        private const float PrefabRadius = 4f; // bundle prefabの基準半径
        private const float HeightRange = 3f;
        private const float SurfaceOffset = 0.12f;
        private const float FadeIn = 0.3f, FadeOut = 0.6f;
        private const float TargetFxLife = 2.8f;
        private const float SfxLife = 4f;
        private const string HealSfx = "sfx_Potion_health_large"; // プレイヤー側のヒール音

        /// <summary>
        /// Shared by every zone and overwritten by each Show call; the driver reads whatever was
        /// set last.
        /// </summary>
        private static float _tickPercent = 0.04f, _healSeconds = 10f;

        /// <summary>
        /// Pos is the ground point used for the hit test; Root stays null for zones created without
        /// a visual.
        /// </summary>
        private sealed class Zone
        {
            internal Vector3 Pos;
            internal float Expire, Radius;
            internal BossPhaseController Owner;
            internal GameObject Root;
        }

        private static readonly List<Zone> Zones = new List<Zone>();
        /// <summary>
        /// At most one driver exists; it destroys itself when no zones remain and no healing is
        /// running, and OnDestroy clears this field so the next Show creates a new one.
        /// </summary>
        private static HealDriver _driver;

        internal static GameObject Show(BossPhaseController owner, Vector3 pos, float seconds)
        {
            if (owner == null || seconds <= 0f) return null;
            // Radius, heal percentage and heal duration come from the boss's meteor_fall
            // parameters, defaulting to 4 m, 4% and 10 s.
            Dictionary<string, object> p = owner.PhaseParams("meteor_fall");
            return Show(owner, pos, seconds,
                (float)RiftJson.GetNum(p, "healRadius", 4d),
                (float)RiftJson.GetNum(p, "healTickPercent", 0.04),
                (float)RiftJson.GetNum(p, "healSeconds", 10d), true);
        }

        /// <summary>半径・回復率・回復継続時間を外から指定できる版。
        /// <paramref name="showVisual"/>=falseで判定ゾーンのみ作る。</summary>
        internal static GameObject Show(BossPhaseController owner, Vector3 pos, float seconds,
            float healRadius, float tickPercent, float healSeconds, bool showVisual = true)
        {
            if (owner == null || seconds <= 0f) return null;
            // Radius is floored at 0.5 m and heal duration at 1 s; tickPercent is used as given.
            float radius = Mathf.Max(0.5f, healRadius);
            _tickPercent = tickPercent; _healSeconds = Mathf.Max(1f, healSeconds);
            // The zone is stored at the surface point, while the visual is raised SurfaceOffset
            // above it, so the hit test keeps the unraised height.
            pos = PlainsRotaryVFX.SurfacePoint(pos);
            var z = new Zone { Pos = pos, Expire = Time.time + seconds, Radius = radius, Owner = owner };
            Zones.Add(z);

            // The driver is created even for zones without a visual, because healing depends only
            // on the zone list.
            if (_driver == null)
            {
                var d = new GameObject("Rift_HealZoneDriver");
                _driver = d.AddComponent<HealDriver>();
            }

            if (!showVisual) return null; // 回復判定のみ

            var root = new GameObject("Rift_HealZone");
            z.Root = root;
            root.transform.position = pos + Vector3.up * SurfaceOffset;

            // 見た目はbundleの「Plains_HealZone」。bundle無し時は手続きリングにフォールバック
            MeshRenderer[] discs = null;
            GameObject bundleZone = PlainsBundle.Get("Plains_HealZone");
            if (bundleZone != null)
            {
                GameObject bundle = UnityEngine.Object.Instantiate(bundleZone, root.transform);
                bundle.transform.localPosition = Vector3.zero;
                bundle.transform.localScale = Vector3.one * (radius / PrefabRadius); // 指定半径への相似拡大
                Transform disc = bundle.transform.Find("Disc");
                // Only renderers under the Disc child are faded by the coroutine; other parts of
                // the prefab are not recoloured.
                if (disc != null) discs = disc.GetComponentsInChildren<MeshRenderer>(true);
                foreach (ParticleSystem ps in bundle.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }

            LineRenderer[] rings = null;
            bool bundled = bundleZone != null;
            if (!bundled)
            {
                var fill = new GameObject("fill");
                fill.transform.SetParent(root.transform, false);
                // The procedural fill and rings are scaled by radius in x and z only; the inner
                // ring sits at 60% of the radius, and the pulse ring is sized each frame by the
                // coroutine.
                fill.transform.localScale = new Vector3(radius, 1f, radius);
                fill.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
                MeshRenderer fr = fill.AddComponent<MeshRenderer>();
                fr.sharedMaterial = PlainsVFX.LineMat();
                discs = new[] { fr };
                LineRenderer rim = PlainsVFX.NewRing(root.transform, "rim", 0.25f, Green);
                rim.transform.localScale = new Vector3(radius, 1f, radius);
                LineRenderer inner = PlainsVFX.NewRing(root.transform, "inner", 0.15f, Cyan);
                inner.transform.localScale = new Vector3(radius * 0.6f, 1f, radius * 0.6f);
                LineRenderer pulse = PlainsVFX.NewRing(root.transform, "pulse", 0.2f, Cyan);
                rings = new[] { rim, inner, pulse };
            }

            // The coroutine runs on the owner, so it stops if the owner is destroyed or disabled;
            // the timed Destroy 1.5 s after expiry removes the visual in that case.
            owner.StartCoroutine(VisualRoutine(root, discs, rings, radius, seconds, bundled));
            UnityEngine.Object.Destroy(root, seconds + 1.5f);
            return root;
        }

        internal static void ClearFor(BossPhaseController owner)
        {
            // Walks backwards so RemoveAt does not skip entries. Only zones of the given owner are
            // removed; healing already running in the driver continues until its hold time ends.
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                if (Zones[i].Owner != owner) continue;
                if (Zones[i].Root != null) UnityEngine.Object.Destroy(Zones[i].Root);
                Zones.RemoveAt(i);
            }
        }

        private static IEnumerator VisualRoutine(GameObject root, MeshRenderer[] discs, LineRenderer[] rings,
            float radius, float seconds, bool bundle)
        {
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            bool stopped = false;
            for (float t = 0f; t < seconds && root != null; t += Time.deltaTime)
            {
                // Alpha ramps up over 0.3 s and down over the last 0.6 s, taking the smaller of
                // the two. Example: with 10 s, t = 0.15 gives 0.5 and t = 9.7 gives 0.5, while
                // mid-zone it is 1.
                float a = Mathf.Min(Mathf.Clamp01(t / FadeIn), Mathf.Clamp01((seconds - t) / FadeOut));
                // Pulse swings between 0 and 1 with a period of about 2.1 s (2π / 3).
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 3f);
                if (discs != null)
                {
                    // Bundle discs get a white tint carrying only the fade alpha; the procedural
                    // fill is green with alpha 0.22 to 0.35 following the pulse.
                    b.SetColor("_Color", bundle ? new Color(1f, 1f, 1f, a) : new Color(Green.r, Green.g, Green.b, (0.22f + 0.13f * pulse) * a));
                    foreach (MeshRenderer r in discs) if (r != null) r.SetPropertyBlock(b);
                }
                if (rings != null)
                {
                    rings[0].endColor = rings[0].startColor = new Color(Green.r, Green.g, Green.b, 0.9f * a);
                    rings[1].endColor = rings[1].startColor = new Color(Cyan.r, Cyan.g, Cyan.b, (0.5f + 0.3f * pulse) * a);
                    // k restarts from 0 every 1/0.6 ≈ 1.67 s, so the pulse ring grows from the
                    // centre to the full radius while its alpha falls from 0.8 to 0.
                    float k = Mathf.Repeat(t * 0.6f, 1f);
                    rings[2].transform.localScale = new Vector3(radius * k, 1f, radius * k);
                    rings[2].endColor = rings[2].startColor = new Color(Cyan.r, Cyan.g, Cyan.b, (1f - k) * 0.8f * a);
                }
                // Runs once, on the first frame inside the fade-out window.
                if (!stopped && seconds - t < FadeOut)
                {
                    // 終わり際に放出だけ止め、出ている粒子は自然に消えさせる
                    stopped = true;
                    foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                yield return null;
            }
            // Removing the root here ends the visual at expiry; the timed Destroy from Show only
            // matters if this routine stops early.
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        /// <summary>回復時にプレイヤーへ付ける演出（緑の光＋プレイヤー側ヒール音）。
        /// bundleの「Plains_HealTarget」が無ければvfx_HealthUpgradeにフォールバック。</summary>
        internal static void AttachTargetFx(Player local)
        {
            AttachFx(local.transform, 1f);
        }

        private static void AttachFx(Transform target, float scale)
        {
            // The sound plays even when no visual effect is found.
            PlayHealSfx(target);
            GameObject fx = PlainsBundle.Get("Plains_HealTarget");
            if (fx == null)
            {
                // ZNetView付きのprefabはネット同期オブジェクトになるため使わない
                fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_HealthUpgrade") : null;
                if (fx != null && fx.GetComponentInChildren<ZNetView>(true) != null) return;
            }
            if (fx == null) return;
            GameObject obj = UnityEngine.Object.Instantiate(fx, target.position, Quaternion.identity);
            // Parented with world position kept, so the effect follows the player until it is
            // removed after 2.8 s.
            obj.transform.SetParent(target, true);
            if (scale != 1f) obj.transform.localScale *= scale;
            UnityEngine.Object.Destroy(obj, TargetFxLife);
        }

        private static void PlayHealSfx(Transform target)
        {
            GameObject fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(HealSfx) : null;
            // Same rule as the visual: a missing prefab or one with a ZNetView plays nothing.
            if (fx == null || fx.GetComponentInChildren<ZNetView>(true) != null) return;
            GameObject obj = UnityEngine.Object.Instantiate(fx, target.position, Quaternion.identity);
            obj.transform.SetParent(target, true);
            UnityEngine.Object.Destroy(obj, SfxLife);
        }

        // 期限切れ・持ち主消滅のゾーンを除去しつつ、posがいずれかのゾーン内にあるか判定
        private static bool Inside(Vector3 pos, float now)
        {
            bool inside = false;
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                Zone z = Zones[i];
                if (z.Owner == null || now >= z.Expire)
                {
                    Zones.RemoveAt(i);
                    continue;
                }
                // After a hit, the loop keeps going only to prune the remaining zones.
                if (inside) continue;
                float dx = pos.x - z.Pos.x;
                float dz = pos.z - z.Pos.z;
                // Horizontal distance is tested against the radius, and height separately within
                // ±3 m. Example: radius 4 with the player 3 m east and 2 m above the zone gives 9
                // ≤ 16 and 2 ≤ 3, so inside.
                if (dx * dx + dz * dz <= z.Radius * z.Radius && Mathf.Abs(pos.y - z.Pos.y) <= HeightRange) inside = true;
            }
            return inside;
        }

        private sealed class HealDriver : MonoBehaviour
        {
            private float _hotUntil;   // 回復の継続期限（ゾーン退出後もこの時刻まで続く）
            /// <summary>
            /// Earliest times for the next heal and the next attached effect.
            /// </summary>
            private float _nextTick;
            private float _nextFx;

            private void Update()
            {
                float now = Time.time;
                Player local = Player.m_localPlayer;
                bool alive = local != null && !local.IsDead();
                bool inside = false;
                // With no live player, Inside is still called only to prune zones, and the hold
                // time is reset so healing stops at once and the next entry counts as new.
                if (alive) inside = Inside(local.transform.position, now);
                else { Inside(Vector3.zero, now); _hotUntil = 0f; }

                if (inside)
                {
                    // 新規にゾーンへ入ったら即時回復＋即時の光。回復中は1秒ごとに回復
                    if (now >= _hotUntil) { _nextTick = now; _nextFx = now; }
                    // Every frame inside pushes the end of healing to healSeconds later, so
                    // healing lasts that long after the player steps out.
                    _hotUntil = now + _healSeconds;
                }

                if (alive && now < _hotUntil)
                {
                    if (now >= _nextTick)
                    {
                        _nextTick = now + 1f;
                        // Each tick restores tickPercent of max health; with 200 max health and
                        // 0.04 that is 8 per second.
                        local.Heal(local.GetMaxHealth() * _tickPercent, true);
                    }
                    if (now >= _nextFx)
                    {
                        // The attached effect repeats every 2.5 s, a little before each 2.8 s
                        // effect expires.
                        _nextFx = now + 2.5f;
                        AttachTargetFx(local);
                    }
                }
                else if (Zones.Count == 0 && now >= _hotUntil)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
            private void OnDestroy() { if (_driver == this) _driver = null; }
        }
    }
}
