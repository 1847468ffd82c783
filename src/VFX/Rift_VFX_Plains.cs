/*
 * Shows client-side visuals for the Plains boss's berserk state and holds the local player in
 * place during the chain bind. PlainsBerserkAura polls the boss's networked object twice a second.
 * It creates a following aura while the "Rift_Berserk" integer is 1 and removes it otherwise, then
 * passes the same boss to the chains and lava flood views. The aura uses a prefab fetched through
 * PlainsBundle, or a pulsing procedural ring with periodic ember bursts when Get returns null.
 * PlainsChainsLocal keeps one static active instance that repeatedly applies a slowing status
 * effect and clamps the player to a leash circle until the bind ends.
 */
using UnityEngine;

namespace Rift.VFX
{
    // Polls the boss ZDO: shows the berserk aura while "Rift_Berserk" is set and drives the
    // chains / lava flood views of the same boss.
    internal sealed class PlainsBerserkAura : MonoBehaviour
    {
        private Character _boss;
        private ZNetView _nview;
        private AuraFollow _aura;

        private void Start()
        {
            _boss = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            // Check first runs after half a second and then every half second until OnDestroy
            // cancels it.
            InvokeRepeating("Check", 0.5f, 0.5f);
        }

        private void Check()
        {
            // Without a valid net view the ZDO cannot be read, so nothing is updated, not even the
            // chains and lava views.
            if (_boss == null || _nview == null || !_nview.IsValid()) return;
            // A dead boss counts as not berserk, so the aura is removed on death even if the flag
            // is still 1.
            bool berserk = !_boss.IsDead() && _nview.GetZDO() != null
                && _nview.GetZDO().GetInt("Rift_Berserk", 0) == 1;
            // The null checks on _aura keep at most one aura per boss across polls. An aura that
            // destroyed itself compares equal to null, so it can be created again.
            if (berserk && _aura == null)
            {
                _aura = AuraFollow.Create(_boss);
            }
            else if (!berserk && _aura != null)
            {
                Destroy(_aura.gameObject);
                _aura = null;
            }
            // These polls run on every check, berserk or not, so those views follow the boss on
            // their own terms.
            PlainsChainsVFX.Poll(_boss, _nview);
            PlainsLavaFloodVFX.Poll(_boss, _nview);
        }

        private void OnDestroy()
        {
            CancelInvoke("Check");
            // The aura is a separate, unparented GameObject, so it is not removed with the boss
            // and must be destroyed here.
            if (_aura != null) Destroy(_aura.gameObject);
        }

        // Follows the boss; uses the bundle prefab, or a pulsing procedural rim with embers.
        private sealed class AuraFollow : MonoBehaviour
        {
            private Character _target;
            private LineRenderer _rim;
            private float _t;
            private float _nextEmber;
            private float _radius;

            internal static AuraFollow Create(Character boss)
            {
                var go = new GameObject("Rift_BerserkAura");
                go.transform.position = boss.transform.position;
                var aura = go.AddComponent<AuraFollow>();
                aura._target = boss;
                // Floors keep the aura visible on small bosses: radius is at least 0.5 and height
                // at least 1.
                float radius = Mathf.Max(0.5f, boss.GetRadius());
                float height = Mathf.Max(1f, boss.GetHeight());
                aura._radius = radius;
                var prefab = PlainsBundle.Get(PlainsBundle.BerserkAura);
                if (prefab != null)
                {
                    var fx = Object.Instantiate(prefab, go.transform);
                    fx.transform.localPosition = Vector3.zero;
                    // The horizontal scale matches the boss diameter. For example, radius 2 and
                    // height 3 give a scale of 4, 3, 4.
                    fx.transform.localScale = new Vector3(2f * radius, height, 2f * radius);
                    foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                }
                else
                {
                    // _rim is set only on this fallback path, and LateUpdate uses it to decide
                    // whether to animate the rim and emit embers.
                    aura._rim = PlainsVFX.NewRing(go.transform, "rim", 0.25f, new Color(1f, 0.2f, 0.08f, 0.8f));
                    // The ring spans 1.6 times the radius, so a radius of 2 gives 3.2. It is
                    // lifted slightly off the ground.
                    aura._rim.transform.localScale = new Vector3(radius * 1.6f, 1f, radius * 1.6f);
                    aura._rim.transform.localPosition = Vector3.up * 0.15f;
                }
                return aura;
            }

            private void LateUpdate()
            {
                // The aura destroys itself once its target is gone or dead, whether or not the
                // poller has noticed yet.
                if (_target == null || _target.IsDead())
                {
                    Destroy(gameObject); return;
                }
                transform.position = _target.transform.position;
                // Prefab auras only follow the boss. Their particle systems already animate
                // themselves.
                if (_rim == null) return;
                _t += Time.deltaTime;
                // Alpha swings between 0.25 and 0.85, with a period of about 2.1 seconds (2π/3).
                float alpha = 0.55f + 0.3f * Mathf.Sin(_t * 3f);
                var c = new Color(1f, 0.2f, 0.08f, alpha);
                _rim.startColor = c;
                _rim.endColor = c;
                // _nextEmber starts at 0, so the first burst fires on the first frame and then
                // every 0.9 seconds.
                if (Time.time >= _nextEmber)
                {
                    _nextEmber = Time.time + 0.9f;
                    FrostJarViews.BurstAt(transform.position + Vector3.up * 0.3f, PlainsBerserkVFX.Ember, 6, 1.8f, 1.4f, 0.12f);
                }
            }
        }
    }

    // Plains prefab bundle (riftplains); a missing prefab is skipped and the skill view
    // falls back to procedural VFX for that element.
    internal static class PlainsBundle
    {
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftplains", "평원",
            "절차적 VFX로 폴백");
        private const string ResourceName = "Rift.asset.riftplains";

        /// <summary>
        /// Callers check Get's result for null and fall back to procedural effects for that
        /// element.
        /// </summary>
        internal static void Preload() { Loader.Preload(); }
        internal static GameObject Get(string prefabName) { return Loader.Get(prefabName); }

        // The asset prefab names.
        internal const string LavaPillar = "Plains_LavaPillar";
        internal const string NovaCharge = "Plains_NovaCharge";
        internal const string NovaRing = "Plains_NovaRing";
        internal const string RotaryCircle = "Plains_RotaryCircle";
        internal const string SafeCircle = "Plains_SafeCircle";
        internal const string FlameLanes = "Plains_FlameLanes";
        internal const string MeteorSpike = "Plains_MeteorSpike";
        internal const string HealZone = "Plains_HealZone";
        internal const string HealTarget = "Plains_HealTarget";
        internal const string DamageZone = "Plains_DamageZone";
        internal const string FrostJarHead = "Plains_FrostJarHead";
        internal const string FrostGiantJar = "Plains_FrostGiantJar";
        internal const string FrostPool = "Plains_FrostPool";
        internal const string FrostShatter = "Plains_FrostShatter";
        internal const string FrostBody = "Plains_FrostBody";
        internal const string BerserkRoar = "Plains_BerserkRoar";
        internal const string BerserkAura = "Plains_BerserkAura";
        internal const string LavaFlood = "Plains_LavaFlood";
        internal const string LavaStep = "Plains_LavaStep";
        internal const string ChainSkyCircle = "Plains_ChainSkyCircle";
        internal const string ChainErupt = "Plains_ChainErupt";
        internal const string ChainBind = "Plains_ChainBind";
        internal const string ChainBreak = "Plains_ChainBreak";
        internal const string ChainBeam = "Plains_ChainBeam";
        internal const string ChainBeamImpact = "Plains_ChainBeamImpact";
    }

    // Client-side part of the Chains skill: while the bind is active the local player cannot walk
    // off the trap circle. LateUpdate clamps the player's transform and Rigidbody position back
    // within leashRadius of fix, and Update keeps a speed-reducing SE_Stats applied so walking
    // reads as dragging the chain. Local-only. One instance while the skill runs; Destroy on
    // skill end / cleanup.
    internal sealed class PlainsChainsLocal : MonoBehaviour
    {
        /// <summary>
        /// Begin replaces Active, and OnDestroy clears it, so at most one bind instance is tracked.
        /// </summary>
        internal static PlainsChainsLocal Active { get; private set; }

        private Rift.Boss.BossPhaseController _owner;
        private Vector3 _fix;
        private float _leash;
        private long _endMs;
        private float _next;
        private float _nextCheck;
        private float _born;
        /// <summary>
        /// _slow and _ratio are static, so the status effect asset is shared across binds and
        /// rebuilt only when the configured ratio changes.
        /// </summary>
        private static SE_Stats _slow;
        private static float _ratio;
        private const float SlowSeconds = 1f;

        internal static PlainsChainsLocal Begin(Rift.Boss.BossPhaseController owner, Vector3 fix,
            long endMs)
        {
            if (Active != null) Destroy(Active.gameObject);
            var p = owner.PhaseParams("plains_berserk");
            // chainSlowPercent is capped at 95 and applied as a negative speed modifier.
            float ratio = -Mathf.Clamp01(Mathf.Min(95f, (float)Rift.Config.RiftJson.GetNum(p, "chainSlowPercent", 90)) / 100f);
            if (_slow == null || !Mathf.Approximately(_ratio, ratio))
            {
                // The old asset is destroyed before a new one with a different modifier is
                // created.
                if (_slow != null)
                    Destroy(_slow);
                _slow = ScriptableObject.CreateInstance<SE_Stats>();
                _slow.name = "Rift_ChainBind";
                _slow.m_name = "Rift_ChainBind";
                _slow.m_speedModifier = ratio;
                _slow.m_ttl = SlowSeconds;             // short TTL; re-applied every 0.4s while bound
                _ratio = ratio;
            }
            var go = new GameObject("Rift_ChainBindLocal");
            // This is a backstop lifetime: at least 5 seconds, or the remaining bind time plus 10
            // seconds. For example, 8000 ms remaining gives 18 seconds.
            Object.Destroy(go, Mathf.Max(5f, (endMs - Rift.Boss.Skills.PlainsSkillCommon.NowMs()) / 1000f + 10f));
            var inst = go.AddComponent<PlainsChainsLocal>();
            // The leash radius defaults to 1.5 and never drops below 0.5.
            inst._owner = owner; inst._fix = fix; inst._leash = Mathf.Max(0.5f,
                (float)Rift.Config.RiftJson.GetNum(p, "chainLeashRadius", 1.5));
            inst._endMs = endMs; inst._born = Time.time;
            Active = inst;
            return inst;
        }

        internal static void End()
        {
            if (Active != null) Destroy(Active.gameObject);
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            // The bind stops one second after endMs, or as soon as the local player is missing or
            // dead.
            if (p == null || p.IsDead() || Rift.Boss.Skills.PlainsSkillCommon.NowMs() > _endMs + 1000L)
            {
                Destroy(gameObject); return;
            }
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.5f;
                // 2s grace before ending the drag, so a brief gap right after the bind starts
                // does not clear it.
                if (Time.time - _born > 2f && !PlainsChainsVFX.LocalBound(_owner))
                {
                    Destroy(gameObject); return; // bonds cleared early (killed / death)
                }
            }
            // _next starts at 0, so the slow applies at once. It is reapplied every 0.4 seconds,
            // before its 1-second lifetime lapses.
            if (Time.time < _next || _slow == null) return;
            _next = Time.time + 0.4f;
            p.GetSEMan()?.AddStatusEffect(_slow, true);
        }

        // Player leash only — walking off the trap circle is blocked by clamping the local
        // player's own position back onto the leash radius around the circle centre.
        private void LateUpdate()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            var pp = p.transform.position;
            // Only horizontal distance counts, so height differences and jumping never trigger the
            // leash.
            var d = new Vector3(pp.x - _fix.x, 0f, pp.z - _fix.z);
            if (d.magnitude <= _leash) return;
            // For example, with the centre at the origin, a leash of 1.5 and the player at (3, 5,
            // 4), the distance is 5 and the player is moved to (0.9, 5, 1.2).
            Vector3 fixPos = new Vector3(_fix.x, pp.y, _fix.z) + d.normalized * _leash;
            p.transform.position = fixPos;
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = fixPos;
                // Horizontal velocity is zeroed so physics does not push the player straight back
                // out. Vertical velocity is kept so falling continues.
                rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
            }
        }

        private void OnDestroy()
        {
            // Destroy is deferred, so a replaced instance may run this after Begin has set the new
            // one. The check keeps the new Active from being cleared.
            if (Active == this) Active = null;
            var p = Player.m_localPlayer;
            if (p != null && _slow != null)
                p.GetSEMan()?.RemoveStatusEffect(_slow.NameHash(), true);
        }
    }
}
