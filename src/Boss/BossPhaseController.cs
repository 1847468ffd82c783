/*
 * Runs a boss's or field monster's HP-threshold phase skills on the network owner and plays their
 * effects on every peer. Awake resolves the phase list and tier config from the object name, sorts
 * the phases by threshold from highest to lowest, and registers the effect RPCs. Every half
 * second, Tick prunes destroyed effects, starts the long-running directors (twin seals, plains
 * duo, raid gimmick), and may hold phases for the raid director. It then fires at most one
 * reached, unfired phase as a cancellable PhaseRun coroutine. TryAdvancePhase lowers health to the
 * next threshold; on a new act it cancels runs, resets shared state and broadcasts Rift_PassClear.
 * Losing ownership cancels every run and un-fires unmanaged phases so they can fire again if this
 * instance becomes owner again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using Rift.VFX;
using Rift.Wave;
using UnityEngine;

namespace Rift.Boss
{
    /// <summary>
    /// 페이즈 체력 도달 시 발동하는 연출 컨트롤러.
    /// 0.5초마다 보스 체력을 확인해 가장 높은 임계점부터 미발동된 스킬을 1개씩 실행(동시 발동 금지).
    /// </summary>
    internal class BossPhaseController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between Tick calls. Start uses it as both the first delay and the repeat rate of
        /// InvokeRepeating.
        /// </summary>
        const float TickInterval = 0.5f;

        /// <summary>활성 중인 보스 페이즈 컨트롤러 목록.</summary>
        internal static readonly List<BossPhaseController> Active = new List<BossPhaseController>();
        /// <summary>
        /// Sorted in Awake by HpThreshold from highest to lowest, so the first reached, unfired
        /// entry that Tick finds is the highest threshold.
        /// </summary>
        private List<PhaseConfig> _phases = new List<PhaseConfig>();
        /// <summary>
        /// Phases already started, plus every "managed" phase added up front in Awake so that it
        /// never fires by HP. DropOwnedPhases removes the unmanaged ones again.
        /// </summary>
        private readonly HashSet<PhaseConfig> _fired = new HashSet<PhaseConfig>();
        /// <summary>
        /// Every effect object returned by the RPC handlers. Tick prunes destroyed entries,
        /// RPC_PassClear destroys most of them, and OnDestroy destroys all that remain.
        /// </summary>
        private readonly List<GameObject> _activeWaveVfx = new List<GameObject>();
        // Ring effects sent as held: Rift_PassClear leaves them to end on their own time.
        private readonly HashSet<GameObject> _heldWaveVfx = new HashSet<GameObject>();
        /// <summary>
        /// Hazard state reset through ResetForPass by both DropOwnedPhases and a new act in
        /// TryAdvancePhase. Its Phase1Active flag makes TryAdvancePhase release the plains phase-1
        /// gate.
        /// </summary>
        internal readonly PlainsHazardState Hazards = new PlainsHazardState();
        /// <summary>
        /// Per-boss mist state containers. Each one is cleared in OnDestroy.
        /// </summary>
        internal readonly MistLightState Lights = new MistLightState();
        internal readonly MistCloudState Clouds = new MistCloudState();
        // 요정의 베일 구름이 Tick 하는 안개 상태 — Clouds 와 같은 것
        internal MistCloudState Mist => Clouds;
        /// <summary>
        /// Ascent.State is read by PassBusy (Climbing or Collapsing blocks a pass) and by
        /// TryAdvancePhase, which restores anchored speeds only when the state is None.
        /// </summary>
        internal readonly MistAscentState Ascent = new MistAscentState();
        internal readonly MistRoleState Roles = new MistRoleState();
        internal readonly MistLanternState Lanterns = new MistLanternState();
        /// <summary>
        /// Cleared in OnDestroy and again when a new act starts. Tick reads its ShieldExpected flag
        /// for Bonemass.
        /// </summary>
        internal readonly PoisonJarState Jars = new PoisonJarState();
        /// <summary>
        /// Time.time at which a raid gimmick hold started waiting with no director running. A value
        /// of -1 means not waiting. Tick gives up the hold once this is more than 10 seconds old.
        /// </summary>
        float _holdSince = -1f;

        /// <summary>
        /// Time.time at which DiagPhaseTick first saw a reached but unfired phase. A value of -1
        /// means nothing is pending.
        /// </summary>
        float _stallSince = -1f;

        /// <summary>
        /// Filled by OnMazeTraps from an op-2 maze payload and cleared when op 0 arrives.
        /// </summary>
        internal readonly AshMazeTrapState MazeTraps = new AshMazeTrapState();

        // 페이즈 스킬 코루틴 실행기 — 중첩 IEnumerator를 스택으로 직접 돌려 외부에서 취소할 수 있게 한다.
        // Always 런(HP 100% 이상 슬롯)은 일반 취소에서 제외된다.
        readonly List<PhaseRun> _phaseRuns = new List<PhaseRun>();

        /// <summary>
        /// Drives a stack of nested iterators by hand, so Unity only ever sees leaf yields. Cancel
        /// can then dispose every live frame, innermost first, which runs the pending finally
        /// blocks of iterator methods.
        /// </summary>
        sealed class PhaseRun : IEnumerator
        {
            /// <summary>
            /// The bottom is the root routine. The top is the innermost iterator currently being
            /// advanced.
            /// </summary>
            readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
            /// <summary>
            /// The last value yielded that was not an IEnumerator, such as null or a
            /// WaitForSeconds. It is handed to Unity through Current.
            /// </summary>
            object _current;
            /// <summary>
            /// The Coroutine returned by StartCoroutine, kept so that StopCoroutine can halt this
            /// run from outside.
            /// </summary>
            internal Coroutine Handle;
            /// <summary>
            /// Done is set when the stack empties, on an exception, or by Cancel. Always marks runs
            /// that CancelPhaseRuns(false) leaves running.
            /// </summary>
            internal bool Done, Always;
            internal PhaseRun(IEnumerator root) { _stack.Push(root); }
            public object Current { get { return _current; } }
            /// <summary>
            /// A yielded IEnumerator is pushed and advanced in the same call, and a finished child
            /// is popped so its parent resumes in the same call. Example: if the root yields a
            /// child that yields WaitForSeconds(1), one MoveNext pushes the child and returns the
            /// wait. When the child later ends, the root continues within that same MoveNext. A
            /// yielded null is not an IEnumerator, so it passes through as a one-frame wait.
            /// </summary>
            public bool MoveNext()
            {
                // 진행 중 예외는 정리 후 재throw.
                try {
                    while (_stack.Count > 0) {
                        var top = _stack.Peek();
                        if (!top.MoveNext()) { _stack.Pop(); continue; }
                        var v = top.Current;
                        var sub = v as IEnumerator;
                        if (sub != null) { _stack.Push(sub); continue; }
                        _current = v;
                        return true;
                    }
                } catch { Cancel(); Done = true; throw; }
                // Returning false with an empty stack tells Unity the coroutine has finished.
                Done = true;
                return false;
            }
            /// <summary>
            /// A run cannot be restarted.
            /// </summary>
            public void Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// Pops innermost first, so inner cleanup runs before outer cleanup. A Dispose that
            /// throws is logged, and the remaining frames are still disposed. This does not stop
            /// the Unity coroutine itself; the cancel paths pair it with StopCoroutine.
            /// </summary>
            internal void Cancel()
            {
                Done = true;
                while (_stack.Count > 0) {
                    try { (_stack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception e) { Plugin.Log.LogWarning("[Rift] rift pass 스킬 정리 중 예외: " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Finished runs are pruned first so the list stays short. Always is true only for
        /// thresholds at or above 1.0 whose id is not plains_phase1. Example: a mist_cycle slot at
        /// 1.0 survives a new-act cancel, while plains_phase1 at 1.0 does not. ExecutePhase ignores
        /// the returned handle.
        /// </summary>
        Coroutine StartPhaseCo(PhaseConfig phase, IEnumerator routine)
        {
            _phaseRuns.RemoveAll(delegate(PhaseRun r) { return r.Done; });
            var run = new PhaseRun(routine){ Always = phase.HpThreshold >= 1.0 && phase.SkillId != "plains_phase1" };
            _phaseRuns.Add(run);
            run.Handle = StartCoroutine(run);
            return run.Handle;
        }

        // 스킬 몸체가 하위 루틴을 서브런으로 — 몸체는 SubRunDone으로 완료를 기다린다.
        internal IEnumerator StartSubRun(IEnumerator routine)
        {
            // Sub-runs keep Always false, so both CancelPhaseRuns paths stop them. They are pruned
            // once Done by the next StartPhaseCo call.
            var run = new PhaseRun(routine);
            _phaseRuns.Add(run);
            run.Handle = StartCoroutine(run);
            return run;
        }
        /// <summary>
        /// Anything that is not a PhaseRun, including null, counts as finished. This lets the
        /// caller poll the returned handle without checking its type.
        /// </summary>
        internal static bool SubRunDone(IEnumerator sub) { var r = sub as PhaseRun; return r == null || r.Done; }
        /// <summary>
        /// Does nothing for values that are not PhaseRuns. Otherwise it stops the Unity coroutine,
        /// disposes the stack and forgets the run.
        /// </summary>
        internal void StopSubRun(IEnumerator sub)
        {
            var r = sub as PhaseRun;
            if (r == null) return;
            if (r.Handle != null) StopCoroutine(r.Handle);
            r.Cancel();
            _phaseRuns.Remove(r);
        }

        /// <summary>
        /// Iterates over a copy because runs are removed from the list during the loop.
        /// includeAlways is true on ownership loss and false when a new act starts.
        /// </summary>
        void CancelPhaseRuns(bool includeAlways)
        {
            foreach (var r in _phaseRuns.ToArray())
            {
                if (r.Always && !includeAlways) continue;
                if (r.Handle != null) StopCoroutine(r.Handle);
                r.Cancel();
                _phaseRuns.Remove(r);
            }
        }

        /// <summary>
        /// Its IsOwner check decides whether Tick runs phases at all. RPC registration in Awake
        /// happens only when this component exists.
        /// </summary>
        ZNetView _nview;
        Character _boss;
        /// <summary>
        /// Null for field monsters and for objects that match no boss spawn on any tier's normal
        /// boss floor. Tick's directors, the hold logic and passes all require it.
        /// </summary>
        TierConfig _tier;

        /// <summary>필드 몬스터(SkillMobConfig) 모드 여부.</summary>
        bool _external;

        /// <summary>
        /// Set when Tick starts the coroutine and cleared when it ends, so at most one of each
        /// director runs at a time.
        /// </summary>
        bool _twinSealsRunning;
        bool _plainsDuoRunning;
        bool _raidRunning;
        /// <summary>
        /// Set by Tick while the raid director runs during a hold, and cleared when RunRaidDirector
        /// ends. While it is true, phases do not fire, twin seals and plains duo are not started,
        /// and seekers stay suppressed.
        /// </summary>
        public bool RaidActive;
        /// <summary>
        /// Set when this instance fires a phase as owner. DropOwnedPhases acts only while it is
        /// set, so it runs once per ownership loss.
        /// </summary>
        bool _ownedPhases;
        bool _holdGaveUp;        // 기믹 감독자 미시작 로그는 1회만
        /// <summary>
        /// The earliest Time.time at which DiagPhaseTick may log again.
        /// </summary>
        float _nextStallLog;     // 지연 진단 — 로그 빈도 제한

        internal Character Boss { get { return _boss; } }
        internal TierConfig Tier { get { return _tier; } }

        /// <summary>기믹 중 보스 추적 억제.</summary>
        internal bool SeekersSuppressed { get { return Time.time < _seekersSuppressedUntil || RaidActive; } }

        /// <summary>
        /// Only ever extends the window. Example: suppressed until 10 at time 5, SuppressSeekers(2)
        /// computes 7 and keeps 10.
        /// </summary>
        internal void SuppressSeekers(float seconds) { _seekersSuppressedUntil = Mathf.Max(_seekersSuppressedUntil, Time.time + seconds); }
        float _seekersSuppressedUntil;

        /// <summary>
        /// A Time.time deadline read by SkillsPaused. It is reset to 0 when a new act starts.
        /// </summary>
        internal float SkillsPausedUntil;
        internal bool SkillsPaused { get { return Time.time < SkillsPausedUntil; } }

        /// <summary>
        /// Incremented each time TryAdvancePhase starts a new act.
        /// </summary>
        internal int StunGen;

        /// <summary>
        /// Cleared when a new act starts.
        /// </summary>
        internal bool StunActive;

        /// <summary>
        /// Set from the Rift_Bonemass name prefix. It drives bundle preloading, the shield view in
        /// Start, and the guard-value reset in Tick.
        /// </summary>
        bool _isBonemass;
        /// <summary>
        /// While this is above zero and no ascent is running, a new act restores AnchorSavedSpeeds
        /// onto the boss and sets it back to 0.
        /// </summary>
        internal int AnchorDepth;
        internal Vector4 AnchorSavedSpeeds;   // x y z w = m_speed m_walkSpeed m_runSpeed m_swimSpeed

        /// <summary>
        /// Config is resolved purely from gameObject.name, so a clone name such as
        /// "Rift_Eikthyr(Clone)" matches by prefix. Phases and tier are loaded before the preloads
        /// that depend on them.
        /// </summary>
        void Awake()
        {
            _boss = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _phases = LoadPhases(gameObject.name);
            _tier = LoadTier(gameObject.name);
            // True means field-monster mode. LoadTier then returns null, and Tick catches skill
            // start failures.
            _external = SkillMobConfig.Find(gameObject.name) != null;
            // 연출 번들 선발 로딩 — 첫 재생 순간의 동기 로딩으로 멈칫거리는 것을 방지.
            if (_external) FieldSkillAttach.PreloadBundles(_phases);
            if (_tier != null && _tier.TwinSeals != null && _tier.TwinSeals.Enabled) SealBundle.Preload();
            _isBonemass = gameObject.name.StartsWith("Rift_Bonemass");
            if (_isBonemass) { SwampBundle.Preload(); PlainsBundle.Preload(); }
            if (gameObject.name.StartsWith("Rift_Eikthyr")) MeadowsBundle.Preload();
            if (gameObject.name.StartsWith("Rift_GDKing")) ForestBundle.Preload();
            if (gameObject.name.StartsWith("Rift_GoblinKing")) PlainsBundle.Preload();
            if (gameObject.name.StartsWith("Rift_SeekerQueen") || gameObject.name.StartsWith("Rift_Fader")) MistAscentVFX.AttachLate(this);
            InvulnCounterView.Attach(this);
            BossStunHeadView.Attach(this);
            if (gameObject.name.StartsWith("Rift_Fader")) PlainsBundle.Preload();

            if (gameObject.name.StartsWith("Rift_Dragon")) { MountainBundle.Preload(); MeadowsBundle.Preload(); }
            // Example: thresholds 0.5, 0.75 and 0.25 become 0.75, 0.5, 0.25, so at 40% HP the 0.75
            // slot fires first and the 0.5 slot fires on a later tick. For bosses this sorts the
            // tier floor's own list, because LoadPhases returns it directly.
            _phases.Sort(delegate(PhaseConfig a, PhaseConfig b) { return b.HpThreshold.CompareTo(a.HpThreshold); });
            // 관리형(managed) 슬롯은 HP 임계로 발동하지 않는다.
            foreach (var ph in _phases)
                if (ph.Params != null && RiftJson.GetBool(ph.Params, "managed", false)) _fired.Add(ph);
            // The names registered here are the strings that skills and other code invoke. Without
            // a ZNetView none are registered, and Tick returns early on its owner check.
            if (_nview != null)
            {
                _nview.Register<Vector3>("Rift_FloorWaveWarning", RPC_FloorWaveWarning);
                _nview.Register<Vector3>("Rift_FloorWaveImpact", RPC_FloorWaveImpact);
                _nview.Register<Vector3, float, float, float, bool>("Rift_AshRingWaveWarning", RPC_AshRingWaveWarning);
                _nview.Register<Vector3, float, bool>("Rift_AshRingWaveImpact", RPC_AshRingWaveImpact);
                _nview.Register<Vector3, float, float, float, float>("Rift_AshRingWaveWarningUp", RPC_AshRingWaveWarningUp);
                _nview.Register<Vector3, float, float>("Rift_AshRingWaveImpactUp", RPC_AshRingWaveImpactUp);
                _nview.Register<Vector3>("Rift_FloorWaveHitVfx", RPC_FloorWaveHitVfx);
                // 패턴 웨이브.
                _nview.Register<Vector3, bool>("Rift_PatternWaveWarning", RPC_PatternWaveWarning);
                _nview.Register<Vector3, bool>("Rift_PatternWaveImpact", RPC_PatternWaveImpact);
                _nview.Register<Vector3, bool>("Rift_PatternWaveHitVfx", RPC_PatternWaveHitVfx);
                // 지면 분출.
                _nview.Register<Vector3, float, float>("Rift_GroundWarning", RPC_GroundWarning);
                _nview.Register<Vector3>("Rift_GroundBurst", RPC_GroundBurst);
                // 맹독 늪.
                _nview.Register<Vector3, float, float, float>("Rift_MireStart", RPC_MireStart);
                _nview.Register<Vector3>("Rift_MireActive", RPC_MireActive);
                // 뼈 가시.
                _nview.Register<Vector3, float, int, float>("Rift_SpikeWarn", RPC_SpikeWarn);
                _nview.Register<Vector3, float, int>("Rift_SpikeBurst", RPC_SpikeBurst);
                // 포자 구슬.
                _nview.Register<Vector3, Vector3, float>("Rift_OrbLaunch", RPC_OrbLaunch);
                _nview.Register<Vector3>("Rift_OrbImpact", RPC_OrbImpact);
                // 뇌우.
                _nview.Register<Vector3, float, float>("Rift_StormStart", RPC_StormStart);
                // 가시넝쿨.
                _nview.Register<int, int, Vector3, float>("Rift_VineEvt", RPC_VineEvt);
                _nview.Register<Vector3, float, float>("Rift_StormMark", RPC_StormMark);
                _nview.Register<Vector3, float>("Rift_StormStrike", RPC_StormStrike);
                // 산악 연출 이벤트.
                _nview.Register<int, int, Vector3, float>("Rift_MtnEvt", RPC_MtnEvt);
                // 얼음 발판.
                _nview.Register<Vector3, float, float, float>("Rift_IcePlatform", RPC_IcePlatform);
                // 봉인 연출 이벤트.
                _nview.Register<int, int, Vector3, float>("Rift_SealEvt", RPC_SealEvt);
                // 평원 연출 허브.
                _nview.Register<int, int, Vector3, float>("Rift_PlainsEvt", RPC_PlainsEvt);
                _nview.Register<Vector3, string>("Rift_PlainsField", RPC_PlainsField);
                _nview.Register<int, int, Vector3, float>("Rift_DuoEvt", RPC_DuoEvt);
                // 용암 기둥.
                _nview.Register<int, Vector3, Vector3>("Rift_PlainsVolcano", RPC_PlainsVolcano);
                _nview.Register<int, Vector3, Vector3, float>("Rift_PlainsLob", RPC_PlainsLob);
                _nview.Register<int>("Rift_PlainsVolcanoKill", RPC_PlainsVolcanoKill);
                // 용암 범람.
                _nview.Register<int, float, string>("Rift_PlainsLava", RPC_PlainsLava);
                // 안개/불꽃 연출 이벤트.
                _nview.Register<int, int, Vector3, float>("Rift_MistEvt", RPC_MistEvt);
                _nview.Register<int, int, Vector3, float>("Rift_AshEvt", RPC_AshEvt);
                _nview.Register<int, float, string>("Rift_AshMaze", RPC_AshMaze);
                _nview.Register<int, int, Vector3, float>("Rift_GimmickEvt", RPC_GimmickEvt);
                // 독단지.
                _nview.Register<int, int, Vector3, float>("Rift_JarEvt", RPC_JarEvt);
                _nview.Register<long, int, float>("Rift_JarPlayer", RPC_JarPlayer);
                // 3페이즈 — 뼈 이벤트.
                _nview.Register<int, int, Vector3, Vector3>("Rift_BoneEvt", RPC_BoneEvt);
                _nview.Register<long, int, float>("Rift_BonePlayer", RPC_BonePlayer);
                // 자색 맹독 늪.
                _nview.Register<Vector3, float, float, float>("Rift_MirePurple", RPC_MirePurple);
                _nview.Register<long, int, float>("Rift_JarBomb", RPC_JarBomb);
                _nview.Register<int, int, Vector3, float>("Rift_FrostEvt", RPC_FrostEvt);
                _nview.Register<long, int, float>("Rift_FrostPlayer", RPC_FrostPlayer);
                // Takes no arguments. It clears most tracked effects on every peer when a new act
                // begins.
                _nview.Register("Rift_PassClear", RPC_PassClear);
            }
            // Field monsters skip the attach and animator diagnostics.
            if (!_external) LogDiagnostics();
        }

        /// <summary>
        /// Logs the object name and instance id, then either every animator parameter name and type
        /// or a warning if no Animator exists in the children.
        /// </summary>
        void LogDiagnostics()
        {
            Plugin.Log.LogInfo(string.Format(
                "[Rift] BossPhaseController 부착 확인 — {0} (인스턴스ID={1}) — 이 로그가 보이면 Rift_Eikthyr 클론이 맞음(바닐라 Eikthyr에는 이 컴포넌트가 없음)",
                gameObject.name, GetInstanceID()));

            var animator = GetComponentInChildren<Animator>();
            if (animator == null)
            {
                Plugin.Log.LogWarning("[Rift] Animator 컴포넌트를 찾지 못함 — 스톰프 트리거 이름 확인 불가");
                return;
            }
            foreach (var p in animator.parameters)
                Plugin.Log.LogInfo(string.Format("[Rift] Animator 파라미터: {0} ({1})", p.name, p.type));
        }

        /// <summary>
        /// Active lists only enabled controllers; disabling or destroying removes the entry.
        /// </summary>
        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        /// <summary>
        /// Attaches helper components regardless of HP. The GetComponent checks avoid duplicates,
        /// except for MountainBackGuard, which is added without a check.
        /// </summary>
        void Start()
        {
            // 백가드 — HP와 무관하게 시작 시 부착.
            var bg = PhaseOf("back_guard");
            if (bg != null) gameObject.AddComponent<MountainBackGuard>().Init(bg.Params);
            if (gameObject.name.StartsWith("Rift_GoblinKing") && GetComponent<PlainsBerserkAura>() == null)
                gameObject.AddComponent<PlainsBerserkAura>();
            if (_isBonemass && GetComponent<SwampShieldView>() == null) gameObject.AddComponent<SwampShieldView>();
            if (_tier != null && GetComponent<Raid.RaidMonsterRepel>() == null)
                gameObject.AddComponent<Raid.RaidMonsterRepel>();

            // 보스 체력 가드 — 티어 보스에만 부착.
            if (_tier != null && GetComponent<Wave.BossHealthGuard>() == null)
                gameObject.AddComponent<Wave.BossHealthGuard>().Tier = _tier;

            // Applied after the guard components and before the early return, so it runs even for
            // objects with no phases or tier.
            AshBossRegen.Apply(this, _boss);

            // With no phases and no tier there is nothing to tick, so Tick is never scheduled,
            // although RPC handlers stay registered.
            if (_phases.Count == 0 && _tier == null) return;
            InvokeRepeating("Tick", TickInterval, TickInterval);
        }

        /// <summary>
        /// Stops ticking, then clears the effect registries that take this controller and the mist
        /// and jar state, and destroys every tracked effect object.
        /// </summary>
        void OnDestroy()
        {
            CancelInvoke("Tick");
            PlainsSafeCircleVFX.ClearFor(this);
            PlainsShieldVFX.ClearAll();
            Lights.Clear();
            Clouds.Clear();
            Ascent.Clear();
            Roles.Clear();
            Lanterns.Clear();
            MistVerdictVFX.Clear();
            MistRoleVFX.Clear(this);
            MistRoleFxVFX.Clear(this);
            MistAscentVFX.ClearFor(this);
            Jars.Clear();
            SwampPhase3VFX.ClearFor(this);
            FrostJarVFX.ClearFor(this);
            PlainsLavaFloodVFX.ClearFor(this);
            SwampJarVFX.ClearFor(this);
            AshVFX.ClearFor(this, true);
            foreach (var go in _activeWaveVfx)
                if (go != null) Destroy(go);
            _activeWaveVfx.Clear();
        }

        // --- 설정 조회 -----------------------------------------------------------

        // normal 난이도의 보스 층에 이 오브젝트 이름으로 시작하는 보스 스폰이 있는지.
        static bool HasBossSpawn(FloorConfig floor, string objectName)
        {
            // Matches by prefix, ignoring non-boss spawns and spawns with a null Prefab. Example:
            // "Rift_Eikthyr(Clone)" matches a Prefab of "Rift_Eikthyr".
            return floor.Waves.Exists(delegate(WaveConfig w)
            {
                return w.Spawns.Exists(delegate(SpawnEntryConfig sp) { return sp.IsBoss && sp.Prefab != null && objectName.StartsWith(sp.Prefab); });
            });
        }

        /// <summary>
        /// Returns null when the tier has no "normal" difficulty; otherwise returns the first boss
        /// floor, or null if there is none.
        /// </summary>
        static FloorConfig NormalBossFloor(TierConfig tier)
        {
            DifficultyConfig normal;
            if (!tier.Difficulties.TryGetValue("normal", out normal)) return null;
            return normal.Floors.Find(delegate(FloorConfig f) { return f.IsBossFloor; });
        }

        /// <summary>
        /// A SkillMobConfig match wins and is copied. Otherwise the first tier whose normal boss
        /// floor spawns this object supplies its Phases list as-is. Missing tiers or no match give
        /// an empty list.
        /// </summary>
        static List<PhaseConfig> LoadPhases(string objectName)
        {
            var mob = SkillMobConfig.Find(objectName);
            if (mob != null) return new List<PhaseConfig>(mob.Phases);
            if (Plugin.Tiers == null) return new List<PhaseConfig>();
            foreach (var tier in Plugin.Tiers)
            {
                var floor = NormalBossFloor(tier);
                if (floor == null) continue;
                if (HasBossSpawn(floor, objectName)) return floor.Phases ?? new List<PhaseConfig>();
            }
            return new List<PhaseConfig>();
        }

        /// <summary>
        /// Walks tiers in the same order and with the same match as LoadPhases, so phases and tier
        /// come from the same tier. It returns null for field monsters.
        /// </summary>
        static TierConfig LoadTier(string objectName)
        {
            if (SkillMobConfig.Find(objectName) != null) return null;
            if (Plugin.Tiers == null) return null;
            foreach (var tier in Plugin.Tiers)
            {
                var floor = NormalBossFloor(tier);
                if (floor == null) continue;
                if (HasBossSpawn(floor, objectName)) return tier;
            }
            return null;
        }

        /// <summary>
        /// Unity runs the yielded routine to completion before the flag clears, so the next Tick
        /// after completion can start twin seals again.
        /// </summary>
        IEnumerator RunTwinSeals()
        {
            yield return TwinSealsSkill.Run(this, _boss, _tier.TwinSeals);
            _twinSealsRunning = false;
        }

        IEnumerator RunPlainsDuo()
        {
            yield return PlainsDuoScheduler.Run(this, _boss, _tier);
            _plainsDuoRunning = false;
        }

        /// <summary>
        /// Clears RaidActive as well as the running flag, which lets phases fire again on the next
        /// Tick.
        /// </summary>
        IEnumerator RunRaidDirector()
        {
            yield return Raid.RaidGimmickDirector.Run(this, _boss);
            RaidActive = false;
            _raidRunning = false;
        }

        /// <summary>
        /// Runs every TickInterval seconds. Non-owners only drop owned phases, and dead or missing
        /// bosses do nothing further.
        /// </summary>
        void Tick()
        {
            // Destroyed Unity objects compare equal to null, so this drops effects that ended on
            // their own.
            _activeWaveVfx.RemoveAll(delegate(GameObject go) { return go == null; });
            _heldWaveVfx.RemoveWhere(delegate(GameObject go) { return go == null; });
            if (_nview == null || !_nview.IsOwner()) { DropOwnedPhases(); return; }
            if (_boss == null || _boss.IsDead()) return;
            // Bonemass 방패가 기대되지 않으면 남은 가드 값을 초기화.
            if (_isBonemass && !Jars.ShieldExpected)
            {
                var zdo = _nview.GetZDO();
                // Writes only when a value differs from its neutral value (1 for the multiplier, 0
                // for the floor), avoiding needless ZDO writes every tick.
                if (zdo != null && (zdo.GetFloat("Rift_GuardMult", 1f) != 1f || zdo.GetFloat("Rift_GuardHpFloor", 0f) != 0f))
                {
                    zdo.Set("Rift_GuardMult", 1f);
                    zdo.Set("Rift_GuardHpFloor", 0f);
                }
            }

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
            // Unlike the other two directors, this one does not check RaidActive.
            if (!_raidRunning && _tier != null
                && Raid.RaidGimmickDirector.HasPending(_boss, _nview))
            {
                _raidRunning = true;
                StartCoroutine(RunRaidDirector());
            }

            // 기믹 감독자 대기 중에는 페이즈를 보류하되, 10초 안에 시작하지 않으면 보류를 포기한다.
            if (_tier != null && !RaidActive && Raid.RaidGimmickHold.ShouldHold(_boss, _nview))
            {
                // Trace with no director: the first held tick records _holdSince and returns.
                // Later ticks keep returning until more than 10 s have passed. After that, phases
                // fire despite the hold and the warning logs once per instance. With the director
                // running, the wait resets and RaidActive turns on, so the return at 433 blocks
                // phases.
                if (_raidRunning) _holdSince = -1f;
                else if (_holdSince < 0f) _holdSince = Time.time;
                if (!_raidRunning && Time.time - _holdSince > 10f)
                {
                    if (!_holdGaveUp)
                    {
                        _holdGaveUp = true;
                        Plugin.Log.LogWarning("[Rift] 이벤트 경계 슬롯 기믹 감독자가 시작되지 못해 페이즈 보류를 포기합니다(" + gameObject.name + ")");
                    }
                }
                else if (_raidRunning) RaidActive = true;
                else { DiagPhaseTick(); return; }
            }
            else if (!RaidActive) _holdSince = -1f;
            DiagPhaseTick();
            if (RaidActive) return;
            // A fraction from 0 to 1, compared directly against HpThreshold fractions.
            float hpPercent = _boss.GetHealthPercentage();
            // Fires the first unfired phase whose threshold is reached and not gate-blocked. A
            // blocked slot is skipped, so a lower one may fire in the same tick. Example: a hit
            // from 80% to 20% with slots 0.75, 0.5 and 0.25 fires them on three successive ticks,
            // 0.5 s apart.
            foreach (var ph in _phases)
            {
                if (_fired.Contains(ph)) continue;
                if (hpPercent > ph.HpThreshold) continue;
                if (PlainsPhase1Gate.Blocks(this, ph.HpThreshold)) continue;
                // Marked fired before ExecutePhase, so a start that throws is not retried.
                _fired.Add(ph);
                _ownedPhases = true;
                // Boss start errors propagate out of Tick. Field-monster errors are logged
                // instead. Either way, the break keeps it to one phase per tick.
                if (!_external) { ExecutePhase(ph); break; }
                try { ExecutePhase(ph); }
                catch (Exception e) { Plugin.Log.LogWarning("[Rift] 필드 몬스터 스킬 시작 실패(" + gameObject.name + "/" + ph.SkillId + "): " + e.Message); }
                break;
            }
        }

        /// <summary>
        /// Counts reached but unfired phases, including gate-blocked ones. PassBusy treats any
        /// count above zero as busy.
        /// </summary>
        internal int PendingPhaseCount()
        {
            if (_boss == null) return 0;
            float hp = _boss.GetHealthPercentage();
            return _phases.Count(delegate(PhaseConfig ph) { return !_fired.Contains(ph) && hp <= ph.HpThreshold; });
        }

        /// <summary>
        /// Maps SkillId to a skill coroutine started through StartPhaseCo. Ids with empty cases
        /// start nothing here but stay marked fired by Tick. Unknown ids only log a warning.
        /// </summary>
        void ExecutePhase(PhaseConfig phase)
        {
            switch (phase.SkillId)
            {
                case "floor_wave":
                    StartPhaseCo(phase, FloorWaveSkill.Run(this, _boss, phase.Params));
                    break;
                case "pattern_wave":
                    StartPhaseCo(phase, PatternWaveSkill.Run(this, _boss, phase.Params));
                    break;
                case "ground_eruption":
                    StartPhaseCo(phase, GroundEruptionSkill.Run(this, _boss, phase.Params));
                    break;
                case "poison_mire":
                    StartPhaseCo(phase, PoisonMireSkill.Run(this, _boss, phase.Params));
                    break;
                case "bone_spike":
                    StartPhaseCo(phase, BoneSpikeSkill.Run(this, _boss, phase.Params));
                    break;
                case "spore_orb":
                    StartPhaseCo(phase, SporeOrbSkill.Run(this, _boss, phase.Params));
                    break;
                case "poison_jar":
                    StartPhaseCo(phase, PoisonJarSkill.Run(this, _boss, phase.Params));
                    break;
                case "bone_cycle":
                    StartPhaseCo(phase, BoneCycleSkill.Run(this, _boss, phase.Params));
                    break;

                case "thunderstorm":
                    StartPhaseCo(phase, ThunderstormSkill.Run(this, _boss, phase.Params));
                    break;

                case "thorn_vine":
                    StartPhaseCo(phase, ThornVineSkill.Run(this, _boss, phase.Params));
                    break;

                case "boss_leash":
                    StartPhaseCo(phase, BossLeashSkill.Run(this, _boss, phase.Params));
                    break;

                case "ice_platform":
                    StartPhaseCo(phase, IcePlatformSkill.Run(this, _boss, phase.Params));
                    break;
                case "frost_ceiling":
                    StartPhaseCo(phase, FrostCeilingSkill.Run(this, _boss, phase.Params));
                    break;
                case "landing_quake":
                    StartPhaseCo(phase, LandingQuakeSkill.Run(this, _boss, phase.Params));
                    break;
                case "blizzard":
                    StartPhaseCo(phase, BlizzardSkill.Run(this, _boss, phase.Params));
                    break;
                case "frost_seeker":
                    StartPhaseCo(phase, FrostSeekerSkill.Run(this, _boss, phase.Params));
                    break;
                case "summon_minion":
                    StartPhaseCo(phase, SummonMinionSkill.Run(this, _boss, phase.Params));
                    break;
                case "meteor_fall":
                    StartPhaseCo(phase, MeteorFallSkill.Run(this, _boss, phase.Params));
                    break;
                case "flame_pillars":
                    StartPhaseCo(phase, FlamePillarsSkill.Run(this, _boss, phase.Params));
                    break;
                case "rage_nova":
                    StartPhaseCo(phase, RageNovaSkill.Run(this, _boss, phase.Params));
                    break;
                case "frost_jar":
                    // This skill takes two extra arguments, both passed as null from the phase
                    // path.
                    StartPhaseCo(phase, FrostJarSkill.Run(this, _boss, phase.Params, null, null));
                    break;
                case "seeker_meteor":
                    StartPhaseCo(phase, SeekerMeteorSkill.Run(this, _boss, phase.Params));
                    break;
                case "volcano_field":
                    StartPhaseCo(phase, VolcanoFieldSkill.Run(this, _boss, phase.Params));
                    break;
                case "mini_volcano":
                    StartPhaseCo(phase, MiniVolcanoSkill.Run(this, _boss, phase.Params));
                    break;
                case "mist_cycle":
                    StartPhaseCo(phase, MistCycleSkill.Run(this, _boss, phase.Params));
                    break;
                case "mist_cycle_2":
                    StartPhaseCo(phase, MistCycle2Skill.Run(this, _boss, phase.Params));
                    break;
                case "mist_cycle_3":
                    StartPhaseCo(phase, MistCycle3Skill.Run(this, _boss, phase.Params));
                    break;
                case "mist_cycle_4":
                    StartPhaseCo(phase, MistCycle4Skill.Run(this, _boss, phase.Params));
                    break;
                case "ash_cycle_2":
                    StartPhaseCo(phase, AshCycle2Skill.Run(this, _boss, phase.Params));
                    break;
                case "ash_cycle_3":
                    StartPhaseCo(phase, AshCycle3Skill.Run(this, _boss, phase.Params));
                    break;
                case "ash_cycle_4":
                    StartPhaseCo(phase, AshCycle4Skill.Run(this, _boss, phase.Params));
                    break;
                case "ash_cycle_1":
                    StartPhaseCo(phase, AshCycle1Skill.Run(this, _boss, phase.Params));
                    break;
                case "ash_ascend_1":
                case "ash_ascend_2":
                case "ash_collapse":
                    break;
                case "ash_ember_fall":
                    break;
                case "fader_chain_sweep":
                case "beacon_ignite":
                case "fader_bridge_burn":
                case "fader_flame_breath":
                case "core_carry":
                    break;
                case "fader_heat_wave":
                case "fader_fire_tide":
                case "fader_inferno_spiral":
                    break;
                case "fader_fracture":
                case "ash_valkyrie_summon":
                case "ash_holy_zone":
                    break;
                case "plains_minions":
                    StartPhaseCo(phase, PlainsMinionsSkill.Run(this, _boss, phase.Params));
                    break;
                case "rage_volcano":
                    StartPhaseCo(phase, RageVolcanoSkill.Run(this, _boss, phase.Params));
                    break;
                case "plains_phase3":
                    StartPhaseCo(phase, PlainsPhase3Skill.Run(this, _boss, phase.Params));
                    break;
                case "plains_phase4":
                    StartPhaseCo(phase, PlainsPhase4Skill.Run(this, _boss, phase.Params));
                    break;
                case "plains_phase1":
                    StartPhaseCo(phase, PlainsPhase1Skill.Run(this, _boss, phase.Params));
                    break;
                case "plains_berserk":
                    StartPhaseCo(phase, PlainsBerserkSkill.Run(this, _boss, phase.Params));
                    break;
                case "plains_phase2":
                    StartPhaseCo(phase, PlainsPhase2Skill.Run(this, _boss, phase.Params));
                    break;
                case "back_guard":
                    break;   // 백가드는 Start에서 부착 — 페이즈 경로에서는 실행하지 않음
                default:
                    Plugin.Log.LogWarning("[Rift] 미구현 보스 스킬: " + phase.SkillId);
                    break;
            }
        }

        // --- RPC (서버→전 클라이언트 연출 전송) ---------------------------------

        void RPC_FloorWaveWarning(long sender, Vector3 pos)
        {
            // 수신 측에서 해당 스킬의 params를 찾아 경고 연출 재생
            var phase = _phases.Find(delegate(PhaseConfig ph) { return ph.SkillId == "floor_wave"; });
            // Sizes come from this peer's own first floor_wave phase. Without one, the defaults
            // are a radius of 100 and 3.6 s. The charge lead defaults to 0.3 s and is clamped to
            // zero or more.
            float radius = phase != null ? (float)RiftJson.GetNum(phase.Params, "ringRadius", 100.0) : 100f;
            float sec = phase != null ? (float)RiftJson.GetNum(phase.Params, "warningDuration", 3.6) : 3.6f;
            float leadSec = phase != null ? Mathf.Max(0f, (float)RiftJson.GetNum(phase.Params, "chargeLeadSeconds", 0.3)) : 0.3f;
            var go = FloorWaveSkill.PlayWarningEffect(this, pos, radius, sec, leadSec);
            // Tracked so that pass-clear and OnDestroy can remove the effect.
            if (go != null) _activeWaveVfx.Add(go);
        }

        void RPC_FloorWaveImpact(long sender, Vector3 pos)
        {
            var phase = _phases.Find(delegate(PhaseConfig ph) { return ph.SkillId == "floor_wave"; });
            float radius = phase != null ? (float)RiftJson.GetNum(phase.Params, "ringRadius", 100.0) : 100f;
            var go = FloorWaveSkill.PlayImpactEffect(this, pos, radius);
            if (go != null) _activeWaveVfx.Add(go);
        }

        /// <summary>
        /// Hit effects are not tracked, so pass-clear does not remove them.
        /// </summary>
        void RPC_FloorWaveHitVfx(long sender, Vector3 pos)
        {
            FloorWaveSkill.PlayHitVfx(pos);
        }

        // --- RPC: 패턴 웨이브 -----------------------------------------------------

        void RPC_PatternWaveWarning(long sender, Vector3 pos, bool isUp)
        {
            // Reads the first pattern_wave phase. The defaults are a radius of 100, 2.8 s of
            // warning and a wave height of 2.
            var phase = _phases.Find(delegate(PhaseConfig ph) { return ph.SkillId == "pattern_wave"; });
            float radius = phase != null ? (float)RiftJson.GetNum(phase.Params, "ringRadius", 100.0) : 100f;
            float sec = phase != null ? (float)RiftJson.GetNum(phase.Params, "warningDuration", 2.8) : 2.8f;
            float height = phase != null ? (float)RiftJson.GetNum(phase.Params, "waveHeight", 2.0) : 2f;
            float leadSec = phase != null ? Mathf.Max(0f, (float)RiftJson.GetNum(phase.Params, "chargeLeadSeconds", 0.3)) : 0.3f;
            var go = PatternWaveSkill.PlayWarningEffect(this, pos, radius, sec, height, isUp, leadSec);
            if (go != null) _activeWaveVfx.Add(go);
        }

        void RPC_PatternWaveImpact(long sender, Vector3 pos, bool isUp)
        {
            var phase = _phases.Find(delegate(PhaseConfig ph) { return ph.SkillId == "pattern_wave"; });
            float radius = phase != null ? (float)RiftJson.GetNum(phase.Params, "ringRadius", 100.0) : 100f;
            float height = phase != null ? (float)RiftJson.GetNum(phase.Params, "waveHeight", 2.0) : 2f;
            var go = PatternWaveSkill.PlayImpactEffect(this, pos, radius, height, isUp);
            if (go != null) _activeWaveVfx.Add(go);
        }

        // --- RPC: 지면 분출 -------------------------------------------------------

        void RPC_GroundWarning(long sender, Vector3 pos, float radius, float duration)
        {
            // Radius and duration arrive from the sender rather than from local config.
            var go = GroundEruptionSkill.PlayWarningEffect(this, pos, radius, duration);
            if (go != null) _activeWaveVfx.Add(go);
        }

        void RPC_GroundBurst(long sender, Vector3 pos)
        {
            // Plays sound only, so there is nothing to track.
            Audio.ProceduralAudio.PlayGroundBurstSfx(pos);
        }

        // --- 페이즈 params 룩업 ---------------------------------------------------

        PhaseConfig PhaseOf(string skillId) { return _phases.Find(delegate(PhaseConfig ph) { return ph.SkillId == skillId; }); }

        /// <summary>
        /// Returns 1.0 when no phase has this id.
        /// </summary>
        internal double PhaseHp(string skillId) { var p = PhaseOf(skillId); return p != null ? p.HpThreshold : 1.0; }
        /// <summary>
        /// A missing phase or null Params gives a new empty dictionary, so callers can read keys
        /// without null checks. Writes to that dictionary are not kept.
        /// </summary>
        internal Dictionary<string, object> PhaseParams(string skillId)
        {
            var ph = PhaseOf(skillId);
            return (ph != null && ph.Params != null) ? ph.Params : new Dictionary<string, object>();
        }
        /// <summary>
        /// Picks the phase with this id whose threshold is within 0.001. Otherwise it falls back to
        /// the first phase with the id, which is the highest threshold after sorting. Example: with
        /// mist_cycle at 0.6 and 0.3, asking for 0.3 returns the second entry's params, and asking
        /// for 0.45 returns the 0.6 entry's.
        /// </summary>
        internal Dictionary<string, object> PhaseParams(string skillId, double hpThreshold)
        {
            var ph = _phases.Find(delegate(PhaseConfig p) { return p.SkillId == skillId && Math.Abs(p.HpThreshold - hpThreshold) < 0.001; });
            return (ph != null && ph.Params != null) ? ph.Params : PhaseParams(skillId);
        }

        // --- RPC: 맹독 늪 ---------------------------------------------------------

        void RPC_MireStart(long sender, Vector3 pos, float radius, float warning, float active)
        {
            // The last argument selects the purple variant; this handler passes false.
            var go = PoisonMireSkill.PlayWarningEffect(this, pos, radius, warning, active, false);
            if (go != null) _activeWaveVfx.Add(go);
        }
        void RPC_MirePurple(long sender, Vector3 pos, float radius, float warning, float active)
        {
            var go = PoisonMireSkill.PlayWarningEffect(this, pos, radius, warning, active, true);   // 자색 늪
            if (go != null) _activeWaveVfx.Add(go);
        }

        // --- RPC: 독단지 ----------------------------------------------------------

        void RPC_JarEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            var g = SwampJarVFX.Event(this, id, type, pos, f);
            if (g != null) _activeWaveVfx.Add(g);
        }

        /// <summary>
        /// Player-targeted updates return nothing to track.
        /// </summary>
        void RPC_JarPlayer(long sender, long playerId, int state, float f) => SwampJarVFX.Player(this, playerId, state, f);
        void RPC_JarBomb(long sender, long playerId, int groupId, float secondsLeft) => SwampJarVFX.Bomb(this, playerId, groupId, secondsLeft);

        // --- RPC: 3페이즈(뼈 이벤트) ----------------------------------------------

        void RPC_BoneEvt(long sender, int id, int type, Vector3 pos, Vector3 data)
        {
            var g = SwampPhase3VFX.Event(this, id, type, pos, data);
            if (g != null) _activeWaveVfx.Add(g);
        }
        void RPC_BonePlayer(long sender, long playerId, int code, float value) => SwampPhase3VFX.PlayerResult(this, playerId, code, value);

        // --- RPC: 가시넝쿨 --------------------------------------------------------

        void RPC_VineEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            // The vine radius comes from the local thorn_vine params and defaults to 2.8.
            var phase = PhaseOf("thorn_vine");
            float r = phase != null ? (float)RiftJson.GetNum(phase.Params, "radius", 2.8) : 2.8f;
            var g = ThornVineSkill.PlayEvent(this, id, type, pos, f, r);
            if (g != null) _activeWaveVfx.Add(g);
        }

        // --- RPC: 뇌우 ------------------------------------------------------------

        void RPC_StormStart(long sender, Vector3 center, float cloudHeight, float duration)
        {
            var go = ThunderstormSkill.PlayStartEffect(this, center, cloudHeight, duration);
            if (go != null) _activeWaveVfx.Add(go);
        }

        void RPC_StormMark(long sender, Vector3 pos, float radius, float warn)
        {
            var go = ThunderstormSkill.PlayMarkEffect(this, pos, radius, warn);
            if (go != null) _activeWaveVfx.Add(go);
        }

        void RPC_StormStrike(long sender, Vector3 pos, float cloudHeight)
        {
            var go = ThunderstormSkill.PlayStrikeEffect(this, pos, cloudHeight);
            if (go != null) _activeWaveVfx.Add(go);
        }

        /// <summary>
        /// Its return value is not tracked.
        /// </summary>
        void RPC_MireActive(long sender, Vector3 pos)
        {
            PoisonMireSkill.PlayActiveEffect(pos);
        }

        // --- RPC: 봉인 ------------------------------------------------------------

        void RPC_SealEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            var g = SealVFX.Event(this, id, type, pos, f);
            if (g != null) _activeWaveVfx.Add(g);
        }

        // --- RPC: 산악 이벤트 + 얼음 발판 -----------------------------------------

        void RPC_MtnEvt(long sender, int id, int type, Vector3 pos, float f)
        {
            var g = MountainVFX.Event(this, id, type, pos, f);
            if (g != null) _activeWaveVfx.Add(g);
        }
        void RPC_IcePlatform(long sender, Vector3 pos, float radius, float height, float lifetime)
        {
            var g = MountainVFX.Platform(this, pos, radius, height, lifetime);
            if (g != null) _activeWaveVfx.Add(g);
        }
        /// <summary>
        /// These hub handlers forward id, type, position and a float unchanged to the matching
        /// effect class and track any object it returns.
        /// </summary>
        void RPC_PlainsEvt(long sender, int id, int type, Vector3 pos, float f) { var g = PlainsVFX.Event(this, id, type, pos, f); if (g != null) _activeWaveVfx.Add(g); }
        void RPC_FrostEvt(long sender, int id, int type, Vector3 pos, float f) { var g = FrostJarVFX.Event(this, id, type, pos, f); if (g != null) _activeWaveVfx.Add(g); }
        void RPC_FrostPlayer(long sender, long playerId, int state, float f) => FrostJarVFX.Player(this, playerId, state, f);
        void RPC_DuoEvt(long sender, int id, int type, Vector3 pos, float f) { var g = PlainsDuoVFX.Event(this, id, type, pos, f); if (g != null) _activeWaveVfx.Add(g); }

        void RPC_MistEvt(long sender, int id, int type, Vector3 pos, float f) { var g = MistVFX.Event(this, id, type, pos, f); if (g != null) _activeWaveVfx.Add(g); }
        void RPC_AshEvt(long sender, int id, int type, Vector3 pos, float f) { var g = AshVFX.Event(this, id, type, pos, f); if (g != null) _activeWaveVfx.Add(g); }
        void RPC_GimmickEvt(long sender, int id, int type, Vector3 pos, float f) { var g = RaidGimmickVFX.Event(this, id, type, pos, f); if (g != null) _activeWaveVfx.Add(g); }

        // 용암 기둥 — 몸체 생성 + 포물선 투척.
        void RPC_PlainsVolcano(long sender, int id, Vector3 pos, Vector3 data)
        {
            // The three components of data are passed as three separate floats.
            var g = PlainsVolcanoVFX.Volcano(this, id, pos, data.x, data.y, data.z);
            if (g != null) _activeWaveVfx.Add(g);
        }
        // 용암 범람.
        void RPC_PlainsLava(long sender, int op, float f, string payload)
        {
            // Forwards the sender id with the op and payload, and tracks nothing.
            PlainsShieldVFX.OnLava(sender, op, f, payload);
        }

        /// <summary>
        /// Ends the volcano identified by id through the effect class.
        /// </summary>
        void RPC_PlainsVolcanoKill(long sender, int id)
        {
            PlainsVolcanoVFX.Kill(this, id);
        }

        void RPC_PlainsLob(long sender, int id, Vector3 from, Vector3 to, float flight)
        {
            var g = PlainsVolcanoVFX.Lob(this, id, from, to, flight);
            if (g != null) _activeWaveVfx.Add(g);
        }

        /// <summary>
        /// The layout string is passed through unchanged to build the field effect.
        /// </summary>
        void RPC_PlainsField(long sender, Vector3 center, string layout)
        {
            var g = PlainsFieldVFX.Field(this, center, layout);
            if (g != null) _activeWaveVfx.Add(g);
        }

        // --- RPC: 뼈 가시 ---------------------------------------------------------

        void RPC_SpikeWarn(long sender, Vector3 origin, float angle, int count, float duration)
        {
            // Lane length and width come from the local bone_spike params, defaulting to 34 and
            // 2.5.
            var phase = PhaseOf("bone_spike");
            float len = phase != null ? (float)RiftJson.GetNum(phase.Params, "laneLength", 34.0) : 34f;
            float width = phase != null ? (float)RiftJson.GetNum(phase.Params, "laneWidth", 2.5) : 2.5f;
            var go = BoneSpikeSkill.PlayWarningEffect(this, origin, angle, count, len, width, duration);
            if (go != null) _activeWaveVfx.Add(go);
        }
        void RPC_SpikeBurst(long sender, Vector3 origin, float angle, int count)
        {
            var phase = PhaseOf("bone_spike");
            float len = phase != null ? (float)RiftJson.GetNum(phase.Params, "laneLength", 34.0) : 34f;
            float width = phase != null ? (float)RiftJson.GetNum(phase.Params, "laneWidth", 2.5) : 2.5f;
            // Spike speed defaults to 25 when no bone_spike phase exists locally.
            float speed = phase != null ? (float)RiftJson.GetNum(phase.Params, "spikeSpeed", 25.0) : 25f;
            var go = BoneSpikeSkill.PlayBurstEffect(this, origin, angle, count, len, width, speed);
            if (go != null) _activeWaveVfx.Add(go);
        }

        // --- RPC: 포자 구슬 -------------------------------------------------------

        void RPC_OrbLaunch(long sender, Vector3 from, Vector3 to, float flight)
        {
            var phase = PhaseOf("spore_orb");
            float r = phase != null ? (float)RiftJson.GetNum(phase.Params, "markerRadius", 4.0) : 4f;
            // Launch can return several objects; each non-null one is tracked.
            foreach (var go in SporeOrbSkill.PlayLaunchEffect(this, from, to, flight, r))
                if (go != null) _activeWaveVfx.Add(go);
        }
        void RPC_OrbImpact(long sender, Vector3 pos)
        {
            var phase = PhaseOf("spore_orb");
            float r = phase != null ? (float)RiftJson.GetNum(phase.Params, "markerRadius", 4.0) : 4f;
            // The wave's end radius and duration default to 9 and 0.8 s.
            float end = phase != null ? (float)RiftJson.GetNum(phase.Params, "waveEndRadius", 9.0) : 9f;
            float dur = phase != null ? (float)RiftJson.GetNum(phase.Params, "waveDuration", 0.8) : 0.8f;
            var go = SporeOrbSkill.PlayImpactEffect(this, pos, r, end, dur);
            if (go != null) _activeWaveVfx.Add(go);
        }

        void RPC_PatternWaveHitVfx(long sender, Vector3 pos, bool isUp)
        {
            PatternWaveSkill.PlayHitVfx(pos, isUp);
        }

        // --- 진단 -----------------------------------------------------------------

        string DiagGuardState()
        {
            // Without a valid ZDO, only RaidActive is reported.
            var z = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (z == null) return "RaidActive=" + RaidActive;
            // ZDO deadlines are in milliseconds, so server seconds are scaled by 1000 for the
            // comparisons below.
            double serverMs = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() * 1000.0 : 0.0;
            long invuln = z.GetLong("Rift_InvulnUntil", 0L);
            long reduceUntil = z.GetLong("Rift_ReduceUntil", 0L);
            // The reduce multiplier is shown only while its window is open; otherwise it reads as
            // 1.
            float mult = (reduceUntil > 0L && serverMs < reduceUntil) ? z.GetFloat("Rift_ReduceMult", 1f) : 1f;
            return string.Format("RaidActive={0} Guard={1:0.###} GuardHpFloor={2:0.###} ",
                RaidActive, z.GetFloat("Rift_GuardMult", 1f), z.GetFloat("Rift_GuardHpFloor", 0f))
                + string.Format("Invuln={0} ReduceMult={1:0.###} HpFloor={2:0.###}",
                    (invuln > 0L && serverMs < invuln) ? "on" : "off", mult,
                    z.GetFloat("Rift_HpFloor", 0f));
        }

        /// <summary>
        /// Example: a pending phase first seen at t=100 only records the start. The first log comes
        /// on a tick at or after 103, say 103.5, and the next log cannot come before 123.5. A tick
        /// with nothing pending resets the stall timer.
        /// </summary>
        void DiagPhaseTick()
        {
            // 임계에 도달했는데 3초 넘게 이행되지 않는 페이즈를 20초 간격으로 기록.
            if (_boss == null || _nview == null) return;
            float hp = _boss.GetHealthPercentage();
            PhaseConfig pending = null;
            foreach (var ph in _phases)
                if (!_fired.Contains(ph) && hp <= ph.HpThreshold) { pending = ph; break; }
            float now = Time.time;
            if (pending == null) { _stallSince = -1f; return; }
            if (_stallSince < 0f) { _stallSince = now; return; }
            if (now - _stallSince < 3f || now < _nextStallLog) return;
            _nextStallLog = now + 20f;
            Plugin.Log.LogInfo(string.Format(
                "[Rift] 페이즈 이행 지연: HP {0:0.#}% <= 임계 {1:0.#}%({2})인데 {3:0.#}초째 이행 안 됨(게이트차단={4} {5})",
                hp * 100f, pending.HpThreshold * 100.0, pending.SkillId, now - _stallSince,
                PlainsPhase1Gate.Blocks(this, pending.HpThreshold), DiagGuardState()));
        }

        // --- RPC: 불꽃 미로 -------------------------------------------------------

        void RPC_AshMaze(long sender, int op, float f, string payload)
        {
            // Op 2 carries trap data and is not forwarded. Op 0 clears the traps before being
            // forwarded. Every other op goes straight to the maze view.
            if (op == 2) { OnMazeTraps(payload, true); return; }
            if (op == 0) MazeTraps.Clear();
            AshMazeView.OnRpc(this, op, f, payload);
        }

        /// <summary>
        /// An unparsable payload leaves the view untouched. Only live calls schedule the banner.
        /// </summary>
        internal void OnMazeTraps(string text, bool live)
        {
            if (!MazeTraps.Apply(text))
            {
                Plugin.Log.LogWarning("[Rift] 미로 함정 문자열 형식 오류, 함정 표시 생략");
                return;
            }
            AshMazeTrapView.Sync(this);
            if (live) StartCoroutine(MazeTrapBanner(MazeTraps.Set.StartMs));
        }

        IEnumerator MazeTrapBanner(long startMs)
        {
            // Waits until the trap start time, clamped to between 0 and 30 s. Example: a start
            // 5000 ms ahead waits 5 s, a past start waits 0, and a start 60 s ahead waits 30.
            yield return new WaitForSeconds(Mathf.Clamp((startMs - PlainsSkillCommon.NowMs()) / 1000f, 0f, 30f));
            // Checked after the wait, so traps that stopped meanwhile, or a local player outside
            // the arena, show nothing.
            if (MazeTraps.Active && MistVFX.LocalInArena(transform.position))
                RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_maze_traps"), 6f, true);
        }

        internal void OnMazeTrapEvent(int id, int type, float f)
        {
            // For EvStop, f at or above 0.5 is passed to Stop as true. For EvHit, only a living
            // local player whose pack id equals id gets the centre message.
            if (type == AshMazeTrapHost.EvStop) MazeTraps.Stop(f >= 0.5f);
            else if (type == AshMazeTrapHost.EvHit)
            {
                var player = Player.m_localPlayer;
                if (player != null && !player.IsDead() && AshDeck.PackId(player.GetPlayerID()) == id)
                    player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_ash_maze_trap_hit"), 0, null, false);
            }
        }

        /// <summary>
        /// A null payload is sent as an empty string; an invalid view sends nothing.
        /// </summary>
        internal static void SendAshMaze(ZNetView nview, int op, float y0, string payload)
        {
            if (nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "Rift_AshMaze", op, y0, payload ?? "");
        }

        // --- 소유권·페이즈 넘기기 -------------------------------------------------

        void DropOwnedPhases()
        {
            // Cancels every run, including Always runs, and un-fires unmanaged phases so they fire
            // again if this instance regains ownership. Managed phases stay fired.
            if (!_ownedPhases) return;
            _ownedPhases = false;
            CancelPhaseRuns(true);
            Hazards.ResetForPass();
            _fired.RemoveWhere(delegate(PhaseConfig ph) { return ph.Params == null || !RiftJson.GetBool(ph.Params, "managed", false); });
        }

        /// <summary>
        /// Requires a tier boss that is alive, with a valid view owned by this peer.
        /// </summary>
        internal bool CanPass
        {
            get { return _tier != null && _boss != null && !_boss.IsDead() && _nview != null && _nview.IsValid() && _nview.IsOwner(); }
        }

        /// <summary>
        /// Uses _nview without a null check, so callers check CanPass first. Busy means
        /// invulnerable until a future ms, mid-ascent or collapse, or with a reached but unfired
        /// phase.
        /// </summary>
        internal bool PassBusy
        {
            get
            {
                var zdo = _nview.GetZDO();
                long invuln = zdo != null ? zdo.GetLong("Rift_InvulnUntil", 0L) : 0L;
                return invuln > PlainsSkillCommon.NowMs() || Ascent.State == MistAscentState.Climbing || Ascent.State == MistAscentState.Collapsing || PendingPhaseCount() > 0;
            }
        }

        /// <summary>
        /// Only unmanaged thresholds are considered. PhasePassMath.Next picks the target fraction
        /// and whether it lands on a phase; a false result means no pass. Example: a target of 0.5
        /// gives a percent of 50, and with 1000 max HP health is cut to 500 but never raised. The
        /// phase at the target stays unfired, so Tick fires it later.
        /// </summary>
        internal bool TryAdvancePhase(out string tierId, out int percent)
        {
            tierId = _tier != null ? _tier.TierId : "";
            percent = 0;
            var thresholds = _phases
                .Where(delegate(PhaseConfig ph) { return ph.Params == null || !RiftJson.GetBool(ph.Params, "managed", false); })
                .Select(delegate(PhaseConfig ph) { return ph.HpThreshold; });
            double target;
            bool landsOnPhase;
            if (!PhasePassMath.Next(_boss.GetHealthPercentage(), thresholds, out target, out landsOnPhase)) return false;
            percent = Mathf.RoundToInt((float)(target * 100.0));
            // Releases the phase-1 gate before health drops, so the gate does not block the phase
            // being passed to.
            if (Hazards.Phase1Active) PlainsPhase1Gate.Release(this, _nview);
            float targetHp = _boss.GetMaxHealth() * (float)target;
            if (_boss.GetHealth() > targetHp) _boss.SetHealth(targetHp);
            if (!landsOnPhase) return true;
            var remaining = _phases
                .Where(delegate(PhaseConfig ph) { return !_fired.Contains(ph); })
                .Select(delegate(PhaseConfig ph) { return ph.HpThreshold; });
            // Only passes that begin a new act among the still-unfired thresholds reset shared
            // state and clear effects.
            if (!PhasePassMath.StartsNewAct(remaining, target)) return true;

            // 새 막으로 넘어가면 진행 중인 스킬과 상태를 정리한다.
            CancelPhaseRuns(false);
            Hazards.ResetForPass();
            // Bumped so the new act starts with a fresh StunGen, while the pause deadline and stun
            // flag are cleared.
            StunGen++;
            SkillsPausedUntil = 0f;
            StunActive = false;
            Jars.Clear();
            var zdo = _nview.GetZDO();
            if (zdo != null)
            {
                // Each guard value is written back to neutral only if it differs.
                if (zdo.GetFloat("Rift_GuardMult", 1f) != 1f) zdo.Set("Rift_GuardMult", 1f);
                if (zdo.GetFloat("Rift_GuardHpFloor", 0f) != 0f) zdo.Set("Rift_GuardHpFloor", 0f);
            }
            var ai = _boss.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = true;
            // Speeds are restored only when no ascent is running, which also ends the anchor by
            // zeroing AnchorDepth.
            if (AnchorDepth > 0 && Ascent.State == MistAscentState.None)
            {
                var saved = AnchorSavedSpeeds;
                _boss.m_speed = saved.x;
                _boss.m_walkSpeed = saved.y;
                _boss.m_runSpeed = saved.z;
                _boss.m_swimSpeed = saved.w;
                AnchorDepth = 0;
            }
            // Sent to everybody, so the owner also clears its effects through RPC_PassClear.
            _nview.InvokeRPC(ZNetView.Everybody, "Rift_PassClear");
            return true;
        }

        /// <summary>
        /// Effects carrying an AscentDriver and those in the held set survive. Every other tracked
        /// object is destroyed and dropped, and null entries are dropped too.
        /// </summary>
        void RPC_PassClear(long sender)
        {
            PlainsSafeCircleVFX.ClearFor(this);
            PlainsShieldVFX.ClearAll();
            SwampPhase3VFX.ClearFor(this);
            FrostJarVFX.ClearFor(this);
            PlainsLavaFloodVFX.ClearFor(this);
            SwampJarVFX.ClearFor(this);
            _activeWaveVfx.RemoveAll(delegate(GameObject go)
            {
                if (go != null && go.GetComponent<AscentDriver>() != null) return false;   // 상승 연출은 유지
                if (go != null && _heldWaveVfx.Contains(go)) return false;
                if (go != null) Destroy(go);
                return true;
            });
        }

        // --- RPC: 불꽃 링 웨이브 --------------------------------------------------

        void RPC_AshRingWaveWarning(long sender, Vector3 pos, float ringRadius, float warningDuration, float chargeLead, bool held)
        {
            // The position goes through FloorFx.Marker before use. With held set, the effect is
            // also recorded so pass-clear leaves it.
            var go = FloorWaveSkill.PlayWarningEffect(this, FloorFx.Marker(pos), ringRadius, warningDuration, chargeLead);
            if (go != null) _activeWaveVfx.Add(go);
            if (go != null && held) _heldWaveVfx.Add(go);
        }

        void RPC_AshRingWaveImpact(long sender, Vector3 pos, float ringRadius, bool held)
        {
            var go = FloorWaveSkill.PlayImpactEffect(this, FloorFx.Marker(pos), ringRadius);
            if (go != null) _activeWaveVfx.Add(go);
            if (go != null && held) _heldWaveVfx.Add(go);
        }

        /// <summary>
        /// The up variants are always played with isUp true and are never marked as held.
        /// </summary>
        void RPC_AshRingWaveWarningUp(long sender, Vector3 pos, float ringRadius, float warningDuration, float waveHeight, float chargeLead)
        {
            var go = PatternWaveSkill.PlayWarningEffect(this, FloorFx.Marker(pos), ringRadius, warningDuration, waveHeight, true, chargeLead);
            if (go != null) _activeWaveVfx.Add(go);
        }

        void RPC_AshRingWaveImpactUp(long sender, Vector3 pos, float ringRadius, float waveHeight)
        {
            var go = PatternWaveSkill.PlayImpactEffect(this, FloorFx.Marker(pos), ringRadius, waveHeight, true);
            if (go != null) _activeWaveVfx.Add(go);
        }
    }
}
