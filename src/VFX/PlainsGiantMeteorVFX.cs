/*
 * Drops a giant meteor from the sky toward a point chosen by a boss, and resolves it with a parry
 * judgement. Show spawns the meteor, either as a bundle prefab or as a procedural stack of spheres
 * with a trail. It attaches a MeteorView that glides the meteor from a high start point to a hover
 * point while it grows, and records it as the single active meteor. OnJudge then hands it off:
 * success detaches its Block effect at the hover point, and failure drops it to the ground over
 * half a second and detaches its Impact effect. Detached effects are tracked in a shared list so
 * ClearAll can remove them with the active meteor.
 */
using System.Collections.Generic;
using UnityEngine;
using Rift.Audio;
using Rift.Boss;

namespace Rift.VFX
{
    /// 巨大隕石が空から着弾位置へ降ってくる演出。パリィ成功で手前に着弾（Block）、失敗で直撃（Impact）。
    /// 見た目：bundleモデル（Rift_GiantMeteor、Spawnが掴む岩/Blockが手前着弾/Impactが命中）。
    /// モデル未収録時は球体を重ねた岩＋赤い殻＋炎尾の手続き再構築。接近に合わせて段階的に拡大する。
    internal static class PlainsGiantMeteorVFX
    {
        internal const string MeteorPrefab = "Rift_GiantMeteor";
        private const float TargetHeight = 9f;
        /// <summary>
        /// The start point lies 40 m further along the boss-to-target direction and 80 m up, so the
        /// meteor comes in from beyond the target rather than from the boss.
        /// </summary>
        private const float StartDistance = 40f, StartHeight = 80f;
        /// <summary>
        /// Scale at the start of the approach, at its end, and at ground impact; the procedural
        /// model uses the Proc set in place of these three.
        /// </summary>
        private const float ScaleFar = 0.4f, ScaleNear = 1.0f, ScaleImpact = 1.2f;
        private const float ProcFar = 2.5f, ProcNear = 4.5f, ProcImpact = 5f; // 手続き版
        /// <summary>
        /// SafetySeconds is how long past the approach time an unjudged meteor may linger before
        /// removing itself; EffectLifeSeconds is the default lifetime of a detached effect.
        /// </summary>
        private const float SafetySeconds = 8f, EffectLifeSeconds = 6f;
        private static readonly Color RockColor = new Color(0.2f, 0.13f, 0.1f, 1f);

        /// <summary>
        /// Only one meteor is tracked at a time; Show replaces it, and OnJudge clears it before
        /// resolving, so a later End cannot destroy a meteor that is already blocking or falling.
        /// </summary>
        private static MeteorView _active;
        /// <summary>
        /// Goes false once the meteor is destroyed, including by its own safety timeout, because
        /// Unity's overloaded null check treats destroyed objects as null.
        /// </summary>
        internal static bool Active => _active != null;

        /// <summary>着弾位置へ向けて隕石を降下させる。召喚音も出す。</summary>
        internal static GameObject Show(BossPhaseController owner, int round, Vector3 pos, float seconds)
        {
            GameObject bundle = PlainsBundle.Get(MeteorPrefab);
            if (owner == null) return null;
            // Any previous meteor is destroyed outright, without its Block or Impact effect.
            End();
            Vector3 ground = PlainsRotaryVFX.SurfacePoint(pos);
            Vector3 flat = ground - owner.transform.position;
            flat.y = 0f;
            // Within 0.1 m horizontally of the boss the direction is undefined, so world forward
            // is used. Example: a boss at the origin and ground at (10,0,0) give dir (1,0,0),
            // start (50,80,0) and target (10,9,0).
            Vector3 dir = flat.sqrMagnitude < 0.01f ? Vector3.forward : flat.normalized;
            Vector3 start = ground + dir * StartDistance + Vector3.up * StartHeight;
            Vector3 target = ground + Vector3.up * TargetHeight;
            GameObject root;
            float scaleFar = ScaleFar, scaleNear = ScaleNear, scaleImpact = ScaleImpact;
            if (bundle != null)
            {
                root = Object.Instantiate(bundle, start, Quaternion.identity);
                root.name = MeteorPrefab;
                root.transform.localScale = Vector3.one * ScaleFar;
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(false)) ps.Play(true);
            }
            else
            {
                root = BuildProcedural(start);
                scaleFar = ProcFar; scaleNear = ProcNear; scaleImpact = ProcImpact;
            }
            MeteorView v = root.AddComponent<MeteorView>();
            // Duration is floored at 0.5 s so the approach fraction in Update never divides by
            // zero or a tiny value; the last flag tells Init to pick up the procedural trail.
            v.Init(start, target, ground, Mathf.Max(0.5f, seconds), scaleFar, scaleNear, scaleImpact, bundle == null);
            _active = v;
            YagluthAudio.PlayMeteorSummon(owner.transform.position, ground, root.transform, seconds);
            // Spawn（右手が掴む岩）はボスの手元へ移して切り離して再生
            Transform spawn = root.transform.Find("Spawn");
            // Because it is detached, the held rock survives when the meteor itself is destroyed
            // by Block, Fall or End.
            if (spawn != null)
            {
                spawn.position = HandPos(owner.transform);
                PlayDetached(spawn);
            }
            return root;
        }

        /// <summary>パリィ判定決着：成功→手前着弾、失敗/タイムアウト→直撃。</summary>
        internal static void OnJudge(bool success)
        {
            // A second judgement, or one after the meteor timed out, does nothing.
            if (_active == null) return;
            MeteorView m = _active;
            _active = null;
            if (success) m.Block(); else m.Fall();
        }

        internal static void End()
        {
            // Detached effects are left alone; only ClearAll removes those.
            if (_active != null) Object.Destroy(_active.gameObject);
            _active = null;
        }

        // --- bundle無し：球体を重ねた岩、赤い殻、炎尾 ---

        private static readonly List<GameObject> Effects = new List<GameObject>();

        /// <summary>bundle無し時の手続き版の隕石（岩の球体群＋赤い殻＋炎尾のTrailRenderer）。</summary>
        private static GameObject BuildProcedural(Vector3 start)
        {
            GameObject root = new GameObject("Rift_GiantMeteor_Proc");
            root.transform.position = start;
            // Starts at ProcFar; the sphere parts below are sized relative to this root scale.
            root.transform.localScale = Vector3.one * ProcFar;

            Mesh sphere = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // 岩の本体と凹凸
            Part(root.transform, sphere, Vector3.zero, 1.0f, RockColor, block);
            Part(root.transform, sphere, new Vector3(0.28f, 0.10f, 0.20f), 0.55f, new Color(0.30f, 0.18f, 0.12f, 1f), block);
            Part(root.transform, sphere, new Vector3(-0.30f, -0.12f, 0.15f), 0.50f, new Color(0.16f, 0.10f, 0.08f, 1f), block);
            Part(root.transform, sphere, new Vector3(0.05f, 0.30f, -0.30f), 0.45f, new Color(0.9f, 0.4f, 0.1f, 1f), block);
            // 赤い殻
            Part(root.transform, sphere, Vector3.zero, 1.3f, new Color(1f, 0.45f, 0.1f, 0.3f), block);

            // 炎尾
            TrailRenderer trail = root.AddComponent<TrailRenderer>();
            // The trail lasts ScaleImpact seconds (1.2) and starts 2.25 wide (5 × 0.45); Update
            // multiplies this width by the current scale over ProcFar, reaching 1.8 times at the
            // end of the approach (4.5 / 2.5).
            trail.time = ScaleImpact;
            trail.startWidth = ProcImpact * 0.45f; trail.endWidth = 0f;
            trail.sharedMaterial = PlainsVFX.LineMat();
            trail.startColor = new Color(1f, 0.55f, 0.12f, 0.85f);
            trail.endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
            return root;
        }

        /// <summary>
        /// Adds one unshadowed sphere child at a local offset and uniform scale; the shared block's
        /// colour is set again before each SetPropertyBlock, so every part gets its own colour
        /// while all share one material.
        /// </summary>
        private static void Part(Transform parent, Mesh mesh, Vector3 localPos, float scale, Color c, MaterialPropertyBlock block)
        {
            GameObject go = new GameObject("part");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = PlainsVFX.LineMat();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            block.SetColor("_Color", c);
            r.SetPropertyBlock(block);
        }

        /// <summary>bundle演出の中に破片（debris/shard/fragment/rock/shatter名、またはメッシュ粒子）があるか。</summary>
        private static bool HasDebris(Transform fx)
        {
            // A null effect counts as having no debris, so a missing Block or Impact child always
            // gets the procedural shatter. Names are matched case-insensitively as substrings on
            // every child, inactive ones included, and then any particle renderer drawing meshes
            // also counts.
            if (fx == null) return false;
            foreach (Transform t in fx.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n.Contains("debris") || n.Contains("shard") || n.Contains("fragment") || n.Contains("rock") || n.Contains("shatter")) return true;
            }
            foreach (ParticleSystemRenderer pr in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (pr.renderMode == ParticleSystemRenderMode.Mesh) return true;
            return false;
        }

        /// <summary>
        /// Full teardown: the active meteor, every still-living detached effect, and the shatter
        /// effects kept by PlainsShatterVFX.
        /// </summary>
        internal static void ClearAll()
        {
            End();
            foreach (GameObject e in Effects) if (e != null) Object.Destroy(e);
            Effects.Clear();
            PlainsShatterVFX.ClearAll();
        }

        // 子の演出を親から切り離し、生存時間を持たせて再生する
        internal static void PlayDetached(Transform fx, float life = EffectLifeSeconds)
        {
            if (fx == null) return;
            // Unparenting with world position kept leaves the effect where it was placed, so
            // destroying its former parent no longer removes it.
            fx.SetParent(null, true);
            fx.gameObject.SetActive(true);
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            // Entries whose objects already expired are pruned here, keeping the list from growing
            // across many meteors.
            Effects.RemoveAll(e => e == null);
            Effects.Add(fx.gameObject);
            Object.Destroy(fx.gameObject, life);
        }

        // 右手（名前にhand/rightを含む）の位置。無ければ頭上
        private static Vector3 HandPos(Transform boss)
        {
            // Scans active transforms under the boss, the boss included; the first name containing
            // both hand and right wins at once, otherwise the first containing hand is kept.
            // Example: LeftHand then RightHand yields RightHand, and LeftHand alone yields
            // LeftHand.
            Transform best = null;
            foreach (Transform t in boss.GetComponentsInChildren<Transform>())
            {
                string n = t.name.ToLowerInvariant();
                if (!n.Contains("hand")) continue;
                if (n.Contains("right")) { best = t; break; }
                if (best == null) best = t;
            }
            return best != null ? best.position : boss.position + Vector3.up * 3f;
        }

        /// <summary>
        /// Drives one meteor: a linear approach from start to hover target while the scale grows
        /// from far to near, then either Block or a 0.5 s drop to the ground at the impact scale.
        /// </summary>
        private sealed class MeteorView : MonoBehaviour
        {
            private Vector3 _start, _target, _ground, _fallFrom;
            private float _born, _duration, _fallBorn, _fallScaleFrom;
            private bool _falling;
            private float _scaleFar = ScaleFar, _scaleNear = ScaleNear, _scaleImpact = ScaleImpact;
            private TrailRenderer _trail;

            internal void Init(Vector3 start, Vector3 target, Vector3 ground, float duration, float scaleFar, float scaleNear, float scaleImpact, bool procedural)
            {
                _scaleFar = scaleFar; _scaleNear = scaleNear; _scaleImpact = scaleImpact;
                // Only the procedural model carries a TrailRenderer; for bundle models _trail
                // stays null and width scaling is skipped.
                if (procedural) _trail = GetComponent<TrailRenderer>();
                _start = start; _target = target; _ground = ground;
                _duration = duration; _born = Time.time;
            }

            internal void Block()
            {
                Transform blk = transform.Find("Block");
                // The Block effect goes to the hover target 9 m above the ground, where the
                // approach ends, and the ground height is passed along to the procedural shatter.
                if (blk != null) blk.position = _target;
                // bundleに破片が無ければ手続きの破片を出す
                if (!HasDebris(blk)) PlainsShatterVFX.Block(_target, _ground.y);
                PlayDetached(blk);
                // Destroying the meteor after detaching keeps the Block effect alive for its own
                // lifetime.
                Destroy(gameObject);
            }

            internal void Fall()
            {
                _falling = true; _fallBorn = Time.time;
                // The drop starts from wherever the approach has reached, so a judgement before
                // arrival still lands smoothly from mid-air.
                _fallFrom = transform.position; _fallScaleFrom = transform.localScale.x;
            }

            private void Update()
            {
                float now = Time.time;
                if (!_falling)
                {
                    // Example: with a 3 s duration on the bundle model, 1.5 s in gives frac 0.5
                    // and scale 0.7, halfway from 0.4 to 1.0. After the duration frac stays at 1
                    // and the meteor hovers at the target.
                    float frac = Mathf.Clamp01((now - _born) / _duration);
                    transform.position = Vector3.Lerp(_start, _target, frac);
                    transform.localScale = Vector3.one * Mathf.Lerp(_scaleFar, _scaleNear, frac);
                    if (_trail != null) _trail.widthMultiplier = transform.localScale.x / _scaleFar;
                    // Without a judgement the meteor is removed 8 s after arriving, with no Impact
                    // effect.
                    if (now - _born > _duration + SafetySeconds) Destroy(gameObject); // 安全網（8秒上限）
                }
                else
                {
                    // The drop always takes 0.5 s, whatever the approach duration.
                    float frac = Mathf.Clamp01((now - _fallBorn) / 0.5f);
                    transform.position = Vector3.Lerp(_fallFrom, _ground, frac);
                    transform.localScale = Vector3.one * Mathf.Lerp(_fallScaleFrom, _scaleImpact, frac);
                    // Nothing else happens until the meteor reaches the ground.
                    if (frac < 1f) return;
                    Transform imp = transform.Find("Impact");
                    if (imp != null) imp.position = _ground;
                    // bundleに破片が無ければ手続きの破片を出す
                    if (!HasDebris(imp)) PlainsShatterVFX.Impact(_ground);
                    PlainsGiantMeteorVFX.PlayDetached(imp);
                    Destroy(gameObject);
                }
            }
        }
    }
}
