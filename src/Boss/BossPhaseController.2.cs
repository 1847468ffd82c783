/*
 * Drives a boss's scripted skills. On a half-second Tick, the network owner compares the boss's
 * health with the configured phase thresholds and starts the matching skill coroutine. Tier-level
 * routines (twin seals, plains duo, raid director) run as long-lived coroutines guarded by running
 * flags. Configuration comes from a field-mob entry, or else from the normal-difficulty boss floor
 * of the tier that spawns this prefab; it is loaded in Awake and sorted by threshold. Awake also
 * preloads effect bundles and registers RPCs whose handlers read visual parameters from the local
 * phase config and track spawned effect objects so OnDestroy can remove them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rift.Audio;
using UnityEngine;
using Rift.Boss.Skills;
using Rift.Boss.Raid;
using Rift.Config;
using HarmonyLib;
using Jotunn.Managers;

namespace Rift.Boss
{
    /// <summary>
    /// Expects a Character and a ZNetView on the same object; without a ZNetView no RPCs are
    /// registered and Tick returns at its owner check every time.
    /// </summary>
    internal class BossPhaseController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between Tick calls, also used as the first delay in Start. A boss that drops
        /// past several thresholds at once gets one phase per interval.
        /// </summary>
        private const float TickInterval = 0.5f;

        /// <summary>
        /// OnEnable adds and OnDisable removes, so the list holds only controllers on currently
        /// enabled objects.
        /// </summary>
        internal static readonly List<BossPhaseController> Active = new List<BossPhaseController>();

        /// <summary>
        /// Per-boss state holders; Lights, Clouds and Jars are cleared in OnDestroy, and
        /// Jars.ShieldExpected decides whether Tick resets the Bonemass guard values.
        /// </summary>
        internal readonly PlainsHazardState Hazards = new PlainsHazardState();
        internal readonly MistLightState Lights = new MistLightState();
        internal readonly MistCloudState Clouds = new MistCloudState();
        internal readonly PoisonJarState Jars = new PoisonJarState();

        /// <summary>
        /// Absolute Time.time at which seeker suppression ends; SuppressSeekers only ever raises
        /// it.
        /// </summary>
        private float _seekersSuppressedUntil;
        /// <summary>
        /// Absolute Time.time, not a duration; SkillsPaused is true until Time.time reaches it.
        /// </summary>
        internal float SkillsPausedUntil;
        internal int StunGen;
        internal bool StunActive;
        private bool _isBonemass;
        internal int AnchorDepth;
        internal Vector4 AnchorSavedSpeeds;
        internal Character Boss { get { return _boss; } }
        internal TierConfig Tier { get { return _tier; } }
        /// <summary>
        /// True while the suppression window is open or while a raid sequence is active, whichever
        /// lasts longer.
        /// </summary>
        internal bool SeekersSuppressed { get { return Time.time < _seekersSuppressedUntil || RaidActive; } }
        /// <summary>
        /// Mathf.Max keeps a shorter request from cutting an existing window: suppressed until 20,
        /// now 10, SuppressSeekers(5) gives max(20, 15) = 20.
        /// </summary>
        internal void SuppressSeekers(float seconds) { _seekersSuppressedUntil = Mathf.Max(_seekersSuppressedUntil, Time.time + seconds); }
        internal bool SkillsPaused { get { return Time.time < SkillsPausedUntil; } }
        private Character _boss;
        private ZNetView _nview;
        /// <summary>
        /// Sorted by descending HpThreshold in Awake; Tick depends on that order to pick the
        /// highest pending threshold first.
        /// </summary>
        private List<PhaseConfig> _phases = new List<PhaseConfig>();
        /// <summary>
        /// Phases already started or pre-marked as managed. Entries are never removed here, so Tick
        /// never starts the same phase twice.
        /// </summary>
        private readonly HashSet<PhaseConfig> _fired = new HashSet<PhaseConfig>();
        /// <summary>
        /// Effect objects returned by RPC handlers, kept so OnDestroy can destroy any still alive;
        /// Tick drops entries Unity has already destroyed.
        /// </summary>
        private readonly List<GameObject> _activeWaveVfx = new List<GameObject>();
        private TierConfig _tier;
        /// <summary>
        /// True when the name matches a field-mob config; such mobs get no tier, skip diagnostics
        /// and have their phase start wrapped in try/catch.
        /// </summary>
        private bool _external;
        /// <summary>
        /// Running flags: each is set when Tick starts its coroutine and cleared by the matching
        /// Run wrapper when it ends, so at most one of each runs at a time.
        /// </summary>
        private bool _twinSealsRunning;
        private bool _plainsDuoRunning;
        private bool _raidRunning;
        /// <summary>
        /// While set, HP-threshold phases wait and twin seals and plains duo are not started;
        /// RunRaidDirector clears it when the director finishes.
        /// </summary>
        public bool RaidActive;

        private void Awake()
        {
            _boss = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            // Both lookups use the object name, which for spawned clones carries a suffix; the
            // tier scans match spawn prefabs as a prefix of this name.
            _phases = LoadPhases(gameObject.name);
            _tier = LoadTier(gameObject.name);
            _external = SkillMobConfig.Find(gameObject.name) != null;
            // Only field mobs preload bundles per phase here; tier bosses rely on the name-based
            // preloads below.
            if (_external) FieldSkillAttach.PreloadBundles(_phases);
            if (_tier != null && _tier.TwinSeals != null && _tier.TwinSeals.Enabled) VFX.SealBundle.Preload();
            // Bonemass preloads both the swamp and the plains bundles.
            _isBonemass = gameObject.name.StartsWith("Rift_Bonemass");
            if (_isBonemass) { VFX.SwampBundle.Preload(); VFX.PlainsBundle.Preload(); }
            if (gameObject.name.StartsWith("Rift_Eikthyr")) VFX.MeadowsBundle.Preload();
            if (gameObject.name.StartsWith("Rift_GDKing")) VFX.ForestBundle.Preload();
            if (gameObject.name.StartsWith("Rift_GoblinKing")) VFX.PlainsBundle.Preload();
            if (gameObject.name.StartsWith("Rift_Dragon")) { VFX.MountainBundle.Preload(); VFX.MeadowsBundle.Preload(); }
            // 체력 임계값이 높은 페이즈부터
            _phases.Sort((a, b) => b.HpThreshold.CompareTo(a.HpThreshold));
            // A phase whose params set "managed" to true is marked fired up front, so Tick never
            // selects it by health.
            foreach (var ph in _phases)
                if (ph.Params != null && RiftJson.GetBool(ph.Params, "managed", false))
                    _fired.Add(ph);
            // Each name maps an RPC to a handler below that mostly hands off to effect code and
            // records what it returns.
            if (_nview != null)
            {
                _nview.Register<Vector3>("Rift_FloorWaveWarning", RPC_FloorWaveWarning);
                _nview.Register<Vector3>("Rift_FloorWaveImpact", RPC_FloorWaveImpact);
                _nview.Register<Vector3>("Rift_FloorWaveHitVfx", RPC_FloorWaveHitVfx);
                _nview.Register<Vector3, bool>("Rift_PatternWaveWarning", RPC_PatternWaveWarning);
                _nview.Register<Vector3, bool>("Rift_PatternWaveImpact", RPC_PatternWaveImpact);
                _nview.Register<Vector3, bool>("Rift_PatternWaveHitVfx", RPC_PatternWaveHitVfx);
                _nview.Register<Vector3, float, float>("Rift_GroundWarning", RPC_GroundWarning);
                _nview.Register<Vector3>("Rift_GroundBurst", RPC_GroundBurst);
                _nview.Register<Vector3, float, float, float>("Rift_MireStart", RPC_MireStart);
                _nview.Register<Vector3>("Rift_MireActive", RPC_MireActive);
                _nview.Register<Vector3, float, int, float>("Rift_SpikeWarn", RPC_SpikeWarn);
                _nview.Register<Vector3, float, int>("Rift_SpikeBurst", RPC_SpikeBurst);
                _nview.Register<Vector3, Vector3, float>("Rift_OrbLaunch", RPC_OrbLaunch);
                _nview.Register<Vector3>("Rift_OrbImpact", RPC_OrbImpact);
                _nview.Register<Vector3, float, float>("Rift_StormStart", RPC_StormStart);
                _nview.Register<int, int, Vector3, float>("Rift_VineEvt", RPC_VineEvt);
                _nview.Register<Vector3, float, float>("Rift_StormMark", RPC_StormMark);
                _nview.Register<Vector3, float>("Rift_StormStrike", RPC_StormStrike);
                _nview.Register<int, int, Vector3, float>("Rift_MtnEvt", RPC_MtnEvt);
                _nview.Register<Vector3, float, float, float>("Rift_IcePlatform", RPC_IcePlatform);
                _nview.Register<int, int, Vector3, float>("Rift_SealEvt", RPC_SealEvt);
                _nview.Register<int, int, Vector3, float>("Rift_PlainsEvt", RPC_PlainsEvt);
                _nview.Register<Vector3, string>("Rift_PlainsField", RPC_PlainsField);
                _nview.Register<int, int, Vector3, float>("Rift_DuoEvt", RPC_DuoEvt);
                _nview.Register<int, Vector3, Vector3>("Rift_PlainsVolcano", RPC_PlainsVolcano);
                _nview.Register<int, Vector3, Vector3, float>("Rift_PlainsLob", RPC_PlainsLob);
                _nview.Register<int>("Rift_PlainsVolcanoKill", RPC_PlainsVolcanoKill);
                _nview.Register<int, float, string>("Rift_PlainsLava", RPC_PlainsLava);
                _nview.Register<int, int, Vector3, float>("Rift_MistEvt", RPC_MistEvt);
                _nview.Register<int, int, Vector3, float>("Rift_GimmickEvt", RPC_GimmickEvt);
                _nview.Register<int, int, Vector3, float>("Rift_JarEvt", RPC_JarEvt);
                _nview.Register<long, int, float>("Rift_JarPlayer", RPC_JarPlayer);
                _nview.Register<int, int, Vector3, Vector3>("Rift_BoneEvt", RPC_BoneEvt);
                _nview.Register<long, int, float>("Rift_BonePlayer", RPC_BonePlayer);
                _nview.Register<Vector3, float, float, float>("Rift_MirePurple", RPC_MirePurple);
                _nview.Register<long, int, float>("Rift_JarBomb", RPC_JarBomb);
            }
            // Diagnostics are logged only for non-field-mob objects.
            if (!_external) LogDiagnostics();
        }

        /// <summary>
        /// Logs that the component is attached, then every Animator parameter name and type, or a
        /// warning when no Animator is found in the children.
        /// </summary>
        private void LogDiagnostics()
        {
            Plugin.Log.LogInfo(string.Format("[Rift] BossPhaseController 부착 확인 — {0} (인스턴스ID={1}) — 이 로그가 보이면 Rift_Eikthyr 클론이 맞음(바닐라 Eikthyr에는 이 컴포넌트가 없음)", gameObject.name, GetInstanceID()));
            var anim = GetComponentInChildren<Animator>();
            if (anim == null)
            {
                Plugin.Log.LogWarning("[Rift] Animator 컴포넌트를 찾지 못함 — 스톰프 트리거 이름 확인 불가");
            }
            else
            {
                foreach (var p in anim.parameters)
                    Plugin.Log.LogInfo(string.Format("[Rift] Animator 파라미터: {0} ({1})", p.name, p.type));
            }
        }

        private void OnEnable() { Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }

        /// <summary>
        /// Runs after every Awake, so _phases and _tier are already loaded.
        /// </summary>
        private void Start()
        {
            // A back_guard phase is installed as a component here with its params; ExecutePhase
            // ignores that id when Tick reaches it.
            var mg = PhaseOf("back_guard");
            if (mg != null) gameObject.AddComponent<MountainBackGuard>().Init(mg.Params);
            // Each AddComponent is guarded by a lookup so a second controller start does not stack
            // duplicates.
            if (_isBonemass && GetComponent<VFX.SwampShieldView>() == null) gameObject.AddComponent<VFX.SwampShieldView>();
            if (_tier != null && GetComponent<Raid.RaidMonsterRepel>() == null) gameObject.AddComponent<Raid.RaidMonsterRepel>();
            // Returns only when there are no phases and no tier; any tier boss or any phased mob
            // schedules Tick.
            if (_phases.Count == 0 && !(_tier != null && _tier.TwinSeals != null) && (_tier == null)) return;
            // Scheduled by method name; OnDestroy cancels with the same string.
            InvokeRepeating("Tick", TickInterval, TickInterval);
        }

        /// <summary>
        /// Tears down everything this controller spawned; coroutines started on this component end
        /// with it.
        /// </summary>
        private void OnDestroy()
        {
            CancelInvoke("Tick");
            VFX.PlainsSafeCircleVFX.ClearFor(this);
            // Shield effects are cleared wholesale rather than per controller.
            VFX.PlainsShieldVFX.ClearAll();
            Lights.Clear();
            Clouds.Clear();
            Jars.Clear();
            VFX.SwampPhase3VFX.ClearFor(this);
            VFX.SwampJarVFX.ClearFor(this);
            foreach (var go in _activeWaveVfx)
                if (go != null) UnityEngine.Object.Destroy(go);
            _activeWaveVfx.Clear();
        }

        /// <summary>
        /// Field-mob config wins. Otherwise the first tier whose normal-difficulty boss floor has a
        /// boss spawn whose prefab prefixes this name supplies the phases: prefab "Rift_Eikthyr"
        /// matches "Rift_Eikthyr(Clone)". No match or no tiers gives an empty list.
        /// </summary>
        private static List<PhaseConfig> LoadPhases(string objectName)
        {
            var ext = SkillMobConfig.Find(objectName);
            // Copied, so Awake's sort does not reorder the field-mob config.
            if (ext != null) return new List<PhaseConfig>(ext.Phases); // 필드 몬스터

            if (Plugin.Tiers == null) return new List<PhaseConfig>();
            foreach (var tier in Plugin.Tiers)
            {
                if (!tier.Difficulties.TryGetValue("normal", out var diff))
                {
                    continue;
                }
                // Normal 난이도의 보스 층에서 보스 스킬을 찾는다.
                var floor11 = diff.Floors.Find(f => f.IsBossFloor);
                if (floor11 == null)
                {
                    continue;
                }

                bool found = floor11.Waves.Exists(w => w.Spawns.Exists(sp => sp.IsBoss && sp.Prefab != null && objectName.StartsWith(sp.Prefab)));
                // Returns the floor's own list, not a copy, so Awake's Sort reorders it in place;
                // a null list becomes an empty one.
                if (found) return floor11.Phases ?? new List<PhaseConfig>();
            }
            return new List<PhaseConfig>();
        }

        /// <summary>
        /// Same matching rule as LoadPhases, so a boss takes its phases and tier from the same tier
        /// entry; field mobs always get null.
        /// </summary>
        private static TierConfig LoadTier(string objectName)
        {
            if (SkillMobConfig.Find(objectName) != null) return null;
            if (Plugin.Tiers == null) return null;
            foreach (var tier in Plugin.Tiers)
            {
                if (!tier.Difficulties.TryGetValue("normal", out var diff))
                {
                    continue;
                }

                var floor11 = diff.Floors.Find(f => f.IsBossFloor);
                if (floor11 == null)
                {
                    continue;
                }

                if (floor11.Waves.Exists(w => w.Spawns.Exists(sp => sp.IsBoss && sp.Prefab != null && objectName.StartsWith(sp.Prefab)))) return tier;
            }
            return null;
        }

        /// <summary>
        /// Waits for the whole skill routine, then clears the flag so a later Tick may restart it.
        /// </summary>
        private IEnumerator RunTwinSeals()
        {
            yield return TwinSealsSkill.Run(this, _boss, _tier.TwinSeals);
            _twinSealsRunning = false;
        }

        private IEnumerator RunPlainsDuo()
        {
            yield return PlainsDuoScheduler.Run(this, _boss, _tier);
            _plainsDuoRunning = false;
        }

        /// <summary>
        /// Clears RaidActive as well as the running flag, which lets HP phases and the other tier
        /// routines resume on the next Tick.
        /// </summary>
        private IEnumerator RunRaidDirector()
        {
            yield return RaidGimmickDirector.Run(this, _boss);
            RaidActive = false;
            _raidRunning = false;
        }

        /// <summary>
        /// Every peer prunes dead effect entries, but only the ZDO owner with a living boss runs
        /// the rest.
        /// </summary>
        private void Tick()
        {
            _activeWaveVfx.RemoveAll(go => go == null);
            if (_nview == null || !_nview.IsOwner())
            {
                return;
            }

            if (_boss == null || _boss.IsDead())
            {
                return;
            }

            // Outside the jar shield, the Bonemass guard values are reset to their neutral 1 and
            // 0, and written only when they differ so unchanged values are not rewritten each
            // tick.
            if (_isBonemass && !Jars.ShieldExpected)
            {
                var z = _nview.GetZDO();
                if (z != null && (z.GetFloat("Rift_GuardMult", 1f) != 1f || z.GetFloat("Rift_GuardHpFloor", 0f) != 0f))
                {
                    z.Set("Rift_GuardMult", 1f);
                    z.Set("Rift_GuardHpFloor", 0f);
                }
            }

            // Twin seals and plains duo start only when not already running and no raid is active.
            if (!_twinSealsRunning && !RaidActive && _tier != null && _tier.TwinSeals != null && _tier.TwinSeals.Enabled)
            {
                _twinSealsRunning = true;
                StartCoroutine(RunTwinSeals());
            }

            if (!_plainsDuoRunning && !RaidActive && _tier != null && PlainsDuoScheduler.Configured(_tier))
            {
                _plainsDuoRunning = true;
                StartCoroutine(RunPlainsDuo());
            }

            // The raid director is not gated by RaidActive, only by its own running flag and
            // whether it reports pending work.
            if (!_raidRunning && _tier != null && RaidGimmickDirector.HasPending(_boss, _nview))
            {
                _raidRunning = true;
                StartCoroutine(RunRaidDirector());
            }

            // 레이드 연출 중엔 HP 임계값 스킬을 멈춘다 — 배제가 아니라 지연이라, 레이드 종료 후 다음 틱에 시전된다.
            if (RaidActive) return;

            // Health is compared in the same units as HpThreshold.
            var hpPercent = _boss.GetHealthPercentage();
            // Because of the descending sort, this takes the highest unfired threshold already
            // reached. With thresholds 0.75, 0.5, 0.25 and health at 0.4, 0.75 fires now and 0.5
            // on the next tick.
            var phase = _phases.FirstOrDefault(ph => !_fired.Contains(ph) && hpPercent <= ph.HpThreshold);
            if (phase == null)
            {
                return;
            }

            // Marked before execution, so a phase that fails to start is not retried on later
            // ticks.
            _fired.Add(phase);
            if (!_external) { ExecutePhase(phase); return; } // 바닐라 오브젝트(Eikthyr 등)는 기존 경로 그대로
            // Only the ExecutePhase call is guarded; a failure is logged with the object name and
            // skill id.
            try { ExecutePhase(phase); }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 필드 몬스터 스킬 시작 실패(" + gameObject.name + "/" + phase.SkillId + "): " + e.Message); }
        }

        /// <summary>
        /// Starts each skill as a coroutine on this component, so they end when it is destroyed. An
        /// unknown id only logs a warning, and the phase stays fired.
        /// </summary>
        private void ExecutePhase(PhaseConfig phase)
        {
            switch (phase.SkillId)
            {
                case "floor_wave": StartCoroutine(FloorWaveSkill.Run(this, _boss, phase.Params)); break;
                case "pattern_wave": StartCoroutine(PatternWaveSkill.Run(this, _boss, phase.Params)); break;
                case "ground_eruption": StartCoroutine(GroundEruptionSkill.Run(this, _boss, phase.Params)); break;
                case "poison_mire": StartCoroutine(PoisonMireSkill.Run(this, _boss, phase.Params)); break;
                case "bone_spike": StartCoroutine(BoneSpikeSkill.Run(this, _boss, phase.Params)); break;
                case "spore_orb": StartCoroutine(SporeOrbSkill.Run(this, _boss, phase.Params)); break;
                case "poison_jar": StartCoroutine(PoisonJarSkill.Run(this, _boss, phase.Params)); break;
                case "bone_cycle": StartCoroutine(BoneCycleSkill.Run(this, _boss, phase.Params)); break;
                case "thunderstorm": StartCoroutine(ThunderstormSkill.Run(this, _boss, phase.Params)); break;
                case "thorn_vine": StartCoroutine(ThornVineSkill.Run(this, _boss, phase.Params)); break;
                case "boss_leash": StartCoroutine(BossLeashSkill.Run(this, _boss, phase.Params)); break;
                case "ice_platform": StartCoroutine(IcePlatformSkill.Run(this, _boss, phase.Params)); break;
                case "frost_ceiling": StartCoroutine(FrostCeilingSkill.Run(this, _boss, phase.Params)); break;
                case "landing_quake": StartCoroutine(LandingQuakeSkill.Run(this, _boss, phase.Params)); break;
                case "blizzard": StartCoroutine(BlizzardSkill.Run(this, _boss, phase.Params)); break;
                case "frost_seeker": StartCoroutine(FrostSeekerSkill.Run(this, _boss, phase.Params)); break;
                case "summon_minion": StartCoroutine(SummonMinionSkill.Run(this, _boss, phase.Params)); break;
                case "meteor_fall": StartCoroutine(MeteorFallSkill.Run(this, _boss, phase.Params)); break;
                case "flame_pillars": StartCoroutine(FlamePillarsSkill.Run(this, _boss, phase.Params)); break;
                case "rage_nova": StartCoroutine(RageNovaSkill.Run(this, _boss, phase.Params)); break;
                case "seeker_meteor": StartCoroutine(SeekerMeteorSkill.Run(this, _boss, phase.Params)); break;
                case "volcano_field": StartCoroutine(VolcanoFieldSkill.Run(this, _boss, phase.Params)); break;
                case "mini_volcano": StartCoroutine(MiniVolcanoSkill.Run(this, _boss, phase.Params)); break;
                case "mist_cycle": StartCoroutine(MistCycleSkill.Run(this, _boss, phase.Params)); break;
                case "mist_cycle_2": StartCoroutine(MistCycle2Skill.Run(this, _boss, phase.Params)); break;
                case "mist_cycle_3": StartCoroutine(MistCycle3Skill.Run(this, _boss, phase.Params)); break;
                case "plains_minions": StartCoroutine(PlainsMinionsSkill.Run(this, _boss, phase.Params)); break;
                case "rage_volcano": StartCoroutine(RageVolcanoSkill.Run(this, _boss, phase.Params)); break;
                case "plains_phase3": StartCoroutine(PlainsPhase3Skill.Run(this, _boss, phase.Params)); break;
                case "plains_phase4": StartCoroutine(PlainsPhase4Skill.Run(this, _boss, phase.Params)); break;
                case "plains_phase2": StartCoroutine(PlainsPhase2Skill.Run(this, _boss, phase.Params)); break;
                case "back_guard": break; // Start에서 MountainBackGuard로 설치된다.
                default: Plugin.Log.LogWarning("[Rift] 미구현 보스 스킬: " + phase.SkillId); break;
            }
        }

        // ----- RPC -----

        private void RPC_FloorWaveWarning(long sender, Vector3 pos)
        {
            // Takes the first floor_wave phase from local config; when none exists, the fallbacks
            // match the defaults, so a peer without the phase still draws a 100-radius ring warned
            // for 3.6 s.
            PhaseConfig phase = _phases.Find(ph => ph.SkillId == "floor_wave");
            float r = phase != null ? (float)RiftJson.GetNum(phase.Params, "ringRadius", 100d) : 100f;
            float d = phase != null ? (float)RiftJson.GetNum(phase.Params, "warningDuration", 3.6) : 3.6f;
            // Clamped to zero or more: a configured -0.5 becomes 0.
            float chargeLead = phase != null ? Mathf.Max(0f, (float)RiftJson.GetNum(phase.Params, "chargeLeadSeconds", 0.3)) : 0.3f;
            GameObject go = FloorWaveSkill.PlayWarningEffect(this, pos, r, d, chargeLead);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_FloorWaveImpact(long sender, Vector3 pos)
        {
            PhaseConfig phase = _phases.Find(ph => ph.SkillId == "floor_wave");
            float r = phase != null ? (float)RiftJson.GetNum(phase.Params, "ringRadius", 100d) : 100f;
            GameObject go = FloorWaveSkill.PlayImpactEffect(this, pos, r);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_FloorWaveHitVfx(long sender, Vector3 pos)
        {
            // Hit effects are not tracked for cleanup here.
            FloorWaveSkill.PlayHitVfx(pos);
        }

        private void RPC_PatternWaveWarning(long sender, Vector3 pos, bool isUp)
        {
            // Same lookup scheme as the floor wave, plus a wave height; isUp comes from the sender
            // and picks the direction of the effect.
            PhaseConfig phase = _phases.Find(ph => ph.SkillId == "pattern_wave");
            float r = phase != null ? (float)RiftJson.GetNum(phase.Params, "ringRadius", 100d) : 100f;
            float d = phase != null ? (float)RiftJson.GetNum(phase.Params, "warningDuration", 2.8) : 2.8f;
            float h = phase != null ? (float)RiftJson.GetNum(phase.Params, "waveHeight", 2d) : 2f;
            float chargeLead = phase != null ? Mathf.Max(0f, (float)RiftJson.GetNum(phase.Params, "chargeLeadSeconds", 0.3)) : 0.3f;
            GameObject go = PatternWaveSkill.PlayWarningEffect(this, pos, r, d, h, isUp, chargeLead);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_PatternWaveImpact(long sender, Vector3 pos, bool isUp)
        {
            PhaseConfig phase = _phases.Find(ph => ph.SkillId == "pattern_wave");
            float r = phase != null ? (float)RiftJson.GetNum(phase.Params, "ringRadius", 100d) : 100f;
            float h = phase != null ? (float)RiftJson.GetNum(phase.Params, "waveHeight", 2d) : 2f;
            GameObject go = PatternWaveSkill.PlayImpactEffect(this, pos, r, h, isUp);
            if (go != null) _activeWaveVfx.Add(go);
        }

        /// <summary>
        /// Radius and duration travel in the RPC itself, so no config lookup is needed.
        /// </summary>
        private void RPC_GroundWarning(long sender, Vector3 pos, float radius, float duration)
        {
            GameObject go = GroundEruptionSkill.PlayWarningEffect(this, pos, radius, duration);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_GroundBurst(long sender, Vector3 pos)
        {
            ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
        }

        /// <summary>
        /// Returns the first phase with this id, or null.
        /// </summary>
        private PhaseConfig PhaseOf(string skillId) { return _phases.Find(ph => ph.SkillId == skillId); }

        /// <summary>
        /// Never returns null: a missing phase or params gives an empty dictionary, so callers fall
        /// back to their own defaults.
        /// </summary>
        internal Dictionary<string, object> PhaseParams(string skillId)
        {
            PhaseConfig ph = PhaseOf(skillId);
            return ph != null && ph.Params != null ? ph.Params : new Dictionary<string, object>();
        }

        // 같은 스킬의 페이즈가 여러 개인 보스용 — hpThreshold로 자기 항목을 집는다.
        internal Dictionary<string, object> PhaseParams(string skillId, double hpThreshold)
        {
            // Matches the threshold within 0.001: 0.5 finds a phase at 0.5004 but not one at
            // 0.502. If nothing matches, it falls back to the first phase with this id.
            PhaseConfig ph = _phases.Find(q => q.SkillId == skillId && Math.Abs(q.HpThreshold - hpThreshold) < 0.001);
            return ph != null && ph.Params != null ? ph.Params : PhaseParams(skillId);
        }

        /// <summary>
        /// RPC_MireStart and RPC_MirePurple differ only in the last flag passed to the same warning
        /// effect.
        /// </summary>
        private void RPC_MireStart(long sender, Vector3 pos, float radius, float warning, float active)
        {
            GameObject go = PoisonMireSkill.PlayWarningEffect(this, pos, radius, warning, active, false);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_MirePurple(long sender, Vector3 pos, float radius, float warning, float active)
        {
            GameObject go = PoisonMireSkill.PlayWarningEffect(this, pos, radius, warning, active, true);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_JarEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            GameObject go = VFX.SwampJarVFX.Event(this, id, type, pos, f);
            if (go != null) _activeWaveVfx.Add(go);
        }

        /// <summary>
        /// Player-targeted jar and bomb events return nothing, so nothing is tracked for them.
        /// </summary>
        private void RPC_JarPlayer(long sender, long playerId, int state, float f) => VFX.SwampJarVFX.Player(this, playerId, state, f);

        private void RPC_JarBomb(long sender, long playerId, int groupId, float secondsLeft) => VFX.SwampJarVFX.Bomb(this, playerId, groupId, secondsLeft);

        private void RPC_BoneEvt(long sender, int id, int type, Vector3 pos, Vector3 data)
        {
            var go = VFX.SwampPhase3VFX.Event(this, id, type, pos, data);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_BonePlayer(long sender, long playerId, int code, float value) => VFX.SwampPhase3VFX.PlayerResult(this, playerId, code, value);

        /// <summary>
        /// Vine radius comes from local thorn_vine config, defaulting to 2.8 when absent.
        /// </summary>
        private void RPC_VineEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            var phase = PhaseOf("thorn_vine");
            float r = phase != null ? (float)RiftJson.GetNum(phase.Params, "radius", 2.8) : 2.8f;
            var go = ThornVineSkill.PlayEvent(this, id, type, pos, f, r);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_StormStart(long sender, Vector3 center, float cloudHeight, float duration) { var go = ThunderstormSkill.PlayStartEffect(this, center, cloudHeight, duration); if (go != null) _activeWaveVfx.Add(go); }

        private void RPC_StormMark(long sender, Vector3 pos, float radius, float warn) { var go = ThunderstormSkill.PlayMarkEffect(this, pos, radius, warn); if (go != null) _activeWaveVfx.Add(go); }

        private void RPC_StormStrike(long sender, Vector3 pos, float cloudHeight) { var go = ThunderstormSkill.PlayStrikeEffect(this, pos, cloudHeight); if (go != null) _activeWaveVfx.Add(go); }

        private void RPC_MireActive(long sender, Vector3 pos) { PoisonMireSkill.PlayActiveEffect(pos); }

        private void RPC_SealEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            GameObject go = VFX.SealVFX.Event(this, id, type, pos, f);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_MtnEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            GameObject go = VFX.MountainVFX.Event(this, id, type, pos, f);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_IcePlatform(long sender, Vector3 pos, float radius, float height, float lifetime)
        {
            GameObject go = VFX.MountainVFX.Platform(this, pos, radius, height, lifetime);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_PlainsEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            GameObject go = VFX.PlainsVFX.Event(this, id, type, pos, f);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_DuoEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            GameObject go = VFX.PlainsDuoVFX.Event(this, id, type, pos, f);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_MistEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            GameObject go = VFX.MistVFX.Event(this, id, type, pos, f);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_GimmickEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            GameObject go = VFX.RaidGimmickVFX.Event(this, id, type, pos, f);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_PlainsVolcano(long sender, int id, Vector3 pos, Vector3 data)
        {
            // The three components of data are passed to the volcano effect as separate float
            // values.
            GameObject go = VFX.PlainsVolcanoVFX.Volcano(this, id, pos, data.x, data.y, data.z);
            if (go != null) _activeWaveVfx.Add(go);
        }

        /// <summary>
        /// Passes the sender's id rather than this controller to the shield effect code.
        /// </summary>
        private void RPC_PlainsLava(long sender, int op, float f, string payload) => VFX.PlainsShieldVFX.OnLava(sender, op, f, payload);

        private void RPC_PlainsVolcanoKill(long sender, int id) => VFX.PlainsVolcanoVFX.Kill(this, id);

        private void RPC_PlainsLob(long sender, int id, Vector3 from, Vector3 to, float flight)
        {
            GameObject go = VFX.PlainsVolcanoVFX.Lob(this, id, from, to, flight);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_PlainsField(long sender, Vector3 center, string layout)
        {
            GameObject go = VFX.PlainsFieldVFX.Field(this, center, layout);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_SpikeWarn(long sender, Vector3 origin, float angle, int count, float duration)
        {
            PhaseConfig phase = PhaseOf("bone_spike");
            // Lane length and width come from local bone_spike config, defaulting to 34 and 2.5;
            // the burst also reads spikeSpeed, default 25.
            float length = phase != null ? (float)RiftJson.GetNum(phase.Params, "laneLength", 34d) : 34f;
            float width = phase != null ? (float)RiftJson.GetNum(phase.Params, "laneWidth", 2.5) : 2.5f;
            GameObject go = BoneSpikeSkill.PlayWarningEffect(this, origin, angle, count, length, width, duration);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_SpikeBurst(long sender, Vector3 origin, float angle, int count)
        {
            PhaseConfig phase = PhaseOf("bone_spike");
            float length = phase != null ? (float)RiftJson.GetNum(phase.Params, "laneLength", 34d) : 34f;
            float width = phase != null ? (float)RiftJson.GetNum(phase.Params, "laneWidth", 2.5) : 2.5f;
            float speed = phase != null ? (float)RiftJson.GetNum(phase.Params, "spikeSpeed", 25d) : 25f;
            GameObject go = BoneSpikeSkill.PlayBurstEffect(this, origin, angle, count, length, width, speed);
            if (go != null) _activeWaveVfx.Add(go);
        }

        /// <summary>
        /// The launch effect returns several objects, and every non-null one is tracked.
        /// </summary>
        private void RPC_OrbLaunch(long sender, Vector3 from, Vector3 to, float flight)
        {
            PhaseConfig phase = PhaseOf("spore_orb");
            float markerR = phase != null ? (float)RiftJson.GetNum(phase.Params, "markerRadius", 4d) : 4f;
            foreach (GameObject go in SporeOrbSkill.PlayLaunchEffect(this, from, to, flight, markerR))
                if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_OrbImpact(long sender, Vector3 pos)
        {
            // Marker radius, end wave radius and wave duration fall back to 4, 9 and 0.8 when no
            // spore_orb phase exists.
            PhaseConfig phase = PhaseOf("spore_orb");
            float markerR = phase != null ? (float)RiftJson.GetNum(phase.Params, "markerRadius", 4d) : 4f;
            float waveR = phase != null ? (float)RiftJson.GetNum(phase.Params, "waveEndRadius", 9d) : 9f;
            float waveD = phase != null ? (float)RiftJson.GetNum(phase.Params, "waveDuration", 0.8) : 0.8f;
            GameObject go = SporeOrbSkill.PlayImpactEffect(this, pos, markerR, waveR, waveD);
            if (go != null) _activeWaveVfx.Add(go);
        }

        private void RPC_PatternWaveHitVfx(long sender, Vector3 pos, bool isUp)
        {
            PatternWaveSkill.PlayHitVfx(pos, isUp);
        }
    }
}
