using System.Collections.Generic;
using System.Linq;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Gateway;
using Rift.Integration;
using Rift.Util;
using UnityEngine;

namespace Rift.Wave
{
    /// <summary>
    /// Runs on the arena object. Start needs the tier's "normal" difficulty with at least one
    /// floor, or no tick is ever scheduled.
    /// </summary>
    internal class FloorWaveSpawner : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 1f;

        // 스폰 몬스터의 m_group (일반/파티 스케일링 적용 식별용)
        internal const string RiftMonsterGroup = "rift_monsters";

        // 전체 스포너 목록 (명령어로 시작 대기 중인 아레나를 찾기 위함)
        internal static readonly List<FloorWaveSpawner> Instances = new List<FloorWaveSpawner>();

        internal string TierId;
        internal float ArenaRadius = 25f;
        internal long OwnerPlayerId; // 개설자(소유자)의 플레이어 ID
        internal long PartnerPeerId; // 파티원 머신의 세션 ID (0이면 솔로 개설)

        // 2인 개설이었지만 출발 시점에 아레나 안에 1명뿐이라 솔로로 전환된 경우.
        // 이 세션은 파티 배율을 적용하지 않고 1인으로 취급한다.
        internal bool _solo;       // 솔로 전환 여부
        internal long _soloPlayerId; // 솔로 전환된 (단독) 플레이어 ID — 기록·보상 귀속에 사용

        // 이벤트 균열 아레나 — 현재 인원 비례 배율, 클리어 시 아레나 반경 안 전원에게 보상.
        internal bool IsEvent;

        // 이벤트 현재 인원 - 개설자 외 아레나 안 참가자 수. IsEvent일 때만 사용, 저장하지 않음.
        // 웨이브 스폰 시점에 산정된다.
        private int _eventExtra;

        private List<FloorConfig> _floors;
        /// <summary>
        /// The floor index stays at -1 until the first floor starts, so callers clamp it before
        /// indexing _floors.
        /// </summary>
        internal int _floorIndex = -1;                 // 현재 층 (-1이면 시작 명령 대기 중 입장)
        private readonly List<ScheduledWave> _schedule = new List<ScheduledWave>();
        private readonly List<Character> _alive = new List<Character>();
        // 이 아레나가 추적하는 생존 몬스터 수
        internal int AliveCount => _alive.Count;
        // 아레나 중심에서 이 높이 이상 벗어난 몬스터는 아레나 밖(낙사 등)으로 간주한다.
        private const float FallLeakThreshold = 30f;
        private int _maxAlive = 40;

        // 경과 시간 (활성 시간 기준: 웨이브 중에만 흐름)
        internal float _runStartTime;   // 첫 출발 시각 (시작 대기 구간 제외)
        internal float _activeElapsed;

        private bool _allWavesFired;

        // 사망 위치 (코인 드롭 위치 결정용)
        private bool _hasBossDeathPosition;
        private bool _hasLastDeathPosition;
        private Vector3 _bossDeathPosition;
        private Vector3 _lastDeathPosition;

        // 시작 대기 상태 (각 층 입장 직후 전투 시작을 대기)
        internal bool _waitingStart;
        internal int _pendingFloor;

        internal bool _finished;

        // 보스 처치로 클리어되는 티어(늪) 전용: 보스의 사망을 본 플래그.
        internal bool _bossKilled;
        internal bool _runStarted; // 최초 출발 여부(저장·복원) - 재로드 후에도 중복 출발 방지

        // 시작 대기 중 주기적 힌트 타이머
        private float _waitHintTimer;
        private const float WaitHintIntervalSeconds = 15f;

        // 모든 웨이브가 끝나고 아레나에 남은 몬스터가 0이 된 뒤의 다음 층 지연
        private float _clearWait;

        // 마스터 이전 세션 — true면 시작 시 이전 마스터의 진행 상태 적용을 시도한다.
        internal bool TakeoverPending;
        internal float SyncNext;
        /// <summary>
        /// Party scaling applies only to an arena opened by two players that was not converted to
        /// solo at departure.
        /// </summary>
        private bool Party2 => PartnerPeerId != 0 && !_solo;

        private void Start()
        {
            TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == TierId);
            if (tier == null || !tier.Difficulties.TryGetValue("normal", out DifficultyConfig diff) || diff.Floors.Count == 0)
            {
                Plugin.Log.LogError("[Rift] FloorWaveSpawner: " + TierId + " 층 컨피그를 찾지 못해 웨이브를 시작하지 않음");
                return;
            }
            _floors = diff.Floors;

            if (TakeoverPending && SpawnerStateSync.TryApply(this))
            {
                // 마스터 이전 — 옛 마스터 상태를 받아 웨이브를 이어감.
                InvokeRepeating("Tick", CheckIntervalSeconds, CheckIntervalSeconds);
                return;
            }
            EnterWait(0);
            InvokeRepeating("Tick", CheckIntervalSeconds, CheckIntervalSeconds);
        }

        /// <summary>
        /// The registry follows enable and disable, so start commands reach only active arenas.
        /// </summary>
        private void OnEnable() => Instances.Add(this);
        private void OnDisable() => Instances.Remove(this);

        // 시작 대기 상태 진입 (다음 층 입장 시 — 전투 시작 명령 대기)
        private void EnterWait(int floorIndex)
        {
            _pendingFloor = floorIndex;
            _waitingStart = true;
            _waitHintTimer = 0f;
            ShowWaitHint();
        }

        private void ShowWaitHint()
        {
            FloorConfig floor = _floors[_pendingFloor];
            BroadcastCenterMessage(RiftGuideTexts.Get("rift_start_wait_hint").Replace("{0}", floor.Floor.ToString()));
        }

        // 수동 시작 명령이 호출 (요청자 플레이어 ID - 실패 알림 대상)
        internal void TryStartByKey(long requesterPlayerId)
        {
            if (_floors == null || _finished) return;
            if (_waitingStart)
            {
                StartPending();
                return;
            }

            // 층 전투 중 — 강제 넘기기 (안전장치: 보스전·남은 웨이브·확인 창)
            RemoveDeadAndLeakedAlive();
            AdoptSplitChildren();
            if (_alive.Count > 0)
            {
                if (!TryForceNext(requesterPlayerId))
                    NotifyRequester(requesterPlayerId, RiftGuideTexts.Get("rift_start_monsters_left"));
                return;
            }
            // This branch is reached only when no tracked monsters are left. If every wave has
            // already fired, the floor advances and starts immediately, with no clear delay and no
            // start prompt.
            ScheduledWave next = _schedule.FirstOrDefault(w => !w.Fired);
            if (next == null)
            {
                AdvanceFloor(startNow: true);
                return;
            }
            // A forced start fast-forwards the clock to the next wave's time. Every unfired wave
            // sharing that same At then fires together, and later waves keep their relative
            // spacing. Example: with waves at 0, 30 and 60 and elapsed at 12, elapsed jumps to 30
            // and only the 30s wave spawns.
            if (_activeElapsed < next.At) _activeElapsed = next.At;
            foreach (ScheduledWave wave in _schedule)
            {
                if (wave.Fired || wave.At > next.At) continue;
                wave.Fired = true;
                SpawnWave(wave);
            }
        }

        // 강제 다음 시작: 보스전·남은 웨이브가 있으면 거부, 확인 창 내 2차 입력이면
        // 남은 몬스터를 정리한 뒤 다음 층으로 즉시 출발. 수행 여부 반환.
        private bool TryForceNext(long requesterPlayerId)
        {
            ForceNextConfig fn = Plugin.Global.ForceNext;
            if (fn == null || !fn.Enabled) return false;
            // Max(0, ...) keeps the index valid while _floorIndex is still -1.
            FloorConfig cur = _floors[Mathf.Max(0, _floorIndex)];
            // A boss floor, or any wave containing a boss entry, can never be skipped. Returning
            // true here means the refusal message has already been sent, so the caller does not
            // also send "monsters left".
            if (cur.IsBossFloor || cur.Waves.Any(w => w.Spawns.Any(s => s.IsBoss)))
            {
                NotifyRequester(requesterPlayerId, RiftGuideTexts.Get("rift_force_boss"));
                return true;
            }
            if (_schedule.Any(w => !w.Fired))
            {
                NotifyRequester(requesterPlayerId, RiftGuideTexts.Get("rift_force_waves_left"));
                return true;
            }
            // The confirm window is at least one second. The first press inside a window only arms
            // it. A second press within the window forces the advance, and the timer is then reset
            // so a third press has to arm it again.
            float window = Mathf.Max(1f, (float)fn.ConfirmWindowSeconds);
            if (Time.time - _lastForceWarnTime > window)
            {
                _lastForceWarnTime = Time.time; // 첫 입력 = 확인 요청
                NotifyRequester(requesterPlayerId,
                    RiftGuideTexts.Get("rift_force_warn").Replace("{0}", _alive.Count.ToString()).Replace("{1}", window.ToString("0")));
                return true;
            }
            // Resetting the timer to negative infinity means the next force attempt always counts
            // as a first press.
            _lastForceWarnTime = float.NegativeInfinity;

            // ---- 강제 완료 (남은 몬스터 정리) ----
            int floorNum = _floors[Mathf.Max(0, _floorIndex)].Floor;
            string who = requesterPlayerId.ToString();
            foreach (Player p in Player.GetAllPlayers())
                if (p.GetPlayerID() == requesterPlayerId) { who = p.GetPlayerName() + "(" + requesterPlayerId + ")"; break; }
            // The count is captured before DestroyAllAlive clears the list, because the straggler
            // sweep is passed the number that was alive at the moment of the force.
            int aliveAtForce = _alive.Count;
            int destroyedTracked = DestroyAllAlive();
            int destroyedStragglers = ArenaStragglerSweep.Run(transform.position, ArenaRadius + (float)Plugin.Global.Arena.BoundaryMargin,
                floorNum, aliveAtForce, NearbyPlayers().Count());
            Plugin.Log.LogWarning($"[Rift] 강제 다음 시작: 층={floorNum}, 웨이브={_schedule.Count}/{_schedule.Count}, " +
                                  $"정리한 몬스터 {destroyedTracked + destroyedStragglers}마리(추적 {destroyedTracked}, ZDO 잔존 {destroyedStragglers}), 누른 사람={who}");
            BroadcastCenterMessage(RiftGuideTexts.Get("rift_force_done"));
            AdvanceFloor(startNow: true); // 다음 층 즉시 출발
            return true;
        }

        // 다음 층 출발 (시간 카운터 시작 — 이때부터 활성 시간 흐름)
        private void StartPending()
        {
            _waitingStart = false;
            // Run start time, the start flag and the solo conversion happen only on the first
            // departure. _runStarted is saved and restored, so a reload or takeover does not
            // restart the record clock.
            if (!_runStarted)
            {
                _runStarted = true;
                _runStartTime = Time.time;
                RiftRunStartFlag.Mark(GetComponent<ArenaLifecycleComponent>());
                // This runs after _runStarted is set and before StartFloor. The first floor's
                // waves are therefore built after the decision to drop party scaling.
                ConvertToSoloIfAlone();
            }
            // Floor 0 has already been announced on entry, so only later floors get the next-floor
            // message.
            if (_pendingFloor > 0) // 0층은 입장 때 이미 안내함 — 다음 층부터만 발표
            {
                BroadcastCenterMessage(RiftLocalization.Get("rift_next_floor", _floors[_pendingFloor].Floor));
            }
            StartFloor(_pendingFloor);
        }

        // [2인 → 솔로 전환] 2인 개설이지만 출발 시점에 아레나 안에 1명뿐이면 그 플레이어를 솔로로 전환.
        // 이벤트 아레나는 제외. 기록/보상 귀속은 _solo/_soloPlayerId 로 판별.
        private void ConvertToSoloIfAlone()
        {
            if (IsEvent || PartnerPeerId == 0) return;
            ArenaLifecycleComponent life = GetComponent<ArenaLifecycleComponent>();
            if (life == null || !life.IsParty2()) return;
            List<Player> present = NearbyPlayers().ToList();
            // Nobody present counts as not alone, so a run with zero players inside keeps party
            // scaling.
            if (present.Count != 1) return; // 파티원이 있거나(2명) 0명이면 2인 유지
            _solo = true;
            _soloPlayerId = present[0].GetPlayerID();
            life.MarkSolo();
            Plugin.Log.LogInfo("[Rift] Shift+F — 2인 개설이지만 아레나 안 1명 → 솔로 전환");
        }

        private void NotifyRequester(long playerId, string text)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p.GetPlayerID() != playerId) continue;
                p.Message(MessageHud.MessageType.TopLeft, text);
                return;
            }
        }

        // 해당 층 시작 (웨이브 스케줄 구성)
        private void StartFloor(int index)
        {
            _floorIndex = index;
            _schedule.Clear();
            _clusterCenters.Clear();
            _allWavesFired = false;

            FloorConfig floor = _floors[index];
            // The cap is checked against every tracked monster, including adopted split children.
            // A wave that hits the cap drops its remaining spawns, and those spawns are not queued
            // again.
            _maxAlive = floor.MaxAlive;
            int globalMaxAlive = Plugin.Global.Spawn.GlobalMaxAlive;
            // The global cap only ever lowers the per-floor cap. A value of zero or less means no
            // global cap. Example: floor 40 with global 25 gives 25, while floor 20 with global 25
            // stays 20.
            if (globalMaxAlive > 0 && globalMaxAlive < _maxAlive) _maxAlive = globalMaxAlive;
            // The clear delay counter is reset for every floor, so the wait after the previous
            // floor does not carry over.
            _clearWait = 0f;

            foreach (WaveConfig wave in floor.Waves)
            {
                foreach (SpawnEntryConfig entry in wave.Spawns)
                    _schedule.Add(new ScheduledWave
                    {
                        At = (float)wave.At, Prefab = entry.Prefab, Count = entry.Count,
                        Level = entry.Level, LevelMax = entry.LevelMax, Scale = entry.Scale,
                        SpeedMult = entry.SpeedMult, IsBoss = entry.IsBoss,
                        SpawnAtCenter = entry.SpawnAtCenter
                    });
            }
            _activeElapsed = 0f;
            Plugin.Log.LogInfo($"[Rift] {floor.Floor}층 시작 — 웨이브 {_schedule.Count}개, maxAlive={_maxAlive}");
        }

        // 진행 상태 저장/복원 (발사된 웨이브 비트마스크)
        internal long FiredMask()
        {
            long mask = 0;
            // The mask is a long with one bit per schedule entry, so only the first 63 entries are
            // saved. Entries beyond that keep their default Fired state when progress is restored.
            for (int i = 0; i < _schedule.Count && i < 63; i++)
                if (_schedule[i].Fired) mask |= 1L << i;
            return mask;
        }

        internal void RestoreProgress(int floorIndex, long firedMask, float activeElapsed, bool waiting, int pendingFloor, bool bossKilled, bool runStarted, float runStartTime)
        {
            _runStarted = runStarted;
            _runStartTime = runStartTime;
            _bossKilled = bossKilled;

            if (waiting || floorIndex < 0)
            {
                _floorIndex = floorIndex;
                EnterWait(Mathf.Clamp(pendingFloor, 0, _floors.Count - 1));
            }
            else
            {
                StartFloor(Mathf.Min(floorIndex, _floors.Count - 1));
                // Restoring calls StartFloor first, which rebuilds the schedule from config and
                // resets the elapsed time. Only after that are the saved fired bits and elapsed
                // time laid back over it, so the order matters.
                for (int i = 0; i < _schedule.Count && i < 63; i++)
                    _schedule[i].Fired = (firedMask & (1L << i)) != 0;
                _activeElapsed = activeElapsed;
                _allWavesFired = _schedule.All(w => w.Fired);
            }
            // Monsters that still exist after a restore are not in _alive yet. Adopting them here
            // lets the clear check wait for them, and lets bosses among them be tracked again for
            // the boss death position and _bossKilled.
            AdoptSplitChildren();
            foreach (Character c in _alive) if (c != null && c.IsBoss()) _bosses.Add(c);
        }

        private void Tick()
        {
            ArenaLifecycleComponent arena = GetComponent<ArenaLifecycleComponent>();
            if (arena == null || arena.IsDestroyed)
            {
                CancelInvoke("Tick");
                return;
            }
            RemoveDeadAndLeakedAlive();
            AdoptSplitChildren();

            // 늪 보스 처치 클리어: 보스 사망(_bossKilled) 후 남은 몬스터 제거 → 즉시 클리어
            if (_bossKilled && TierId == "swamp" && !_finished)
            {
                Plugin.Log.LogInfo("[Rift] 늪 보스 처치 — 남은 몬스터 제거 후 균열 클리어");
                DestroyAllAlive(); // 남은 몬스터 전부 제거
                AdvanceFloor(startNow: false);
                return;
            }

            List<Player> present = NearbyPlayers().ToList();
            // No time passes while nobody is in range. This keeps both the schedule and the state
            // sync frozen.
            if (present.Count == 0) return; // 주인이 로딩 중이거나 멀리 있으면 대기

            // 진행 상태를 동기화용으로 기록
            SpawnerStateSync.TickWrite(this, present);

            if (_waitingStart)
            {
                _waitHintTimer += CheckIntervalSeconds;
                if (_waitHintTimer >= WaitHintIntervalSeconds)
                {
                    _waitHintTimer = 0f;
                    ShowWaitHint();
                }
                return;
            }

            // When everyone present is dead, elapsed time stops, so waves do not pile up during a
            // wipe.
            if (Plugin.Global.Lives.PauseWaveOnAllDead && present.All(p => p.IsDead())) return; // 전원 누워있으면 웨이브 일시정지

            _activeElapsed += CheckIntervalSeconds;
            foreach (ScheduledWave wave in _schedule)
            {
                if (wave.Fired || _activeElapsed < wave.At) continue;
                wave.Fired = true;
                SpawnWave(wave);
            }
            _allWavesFired = _schedule.All(w => w.Fired);

            if (_allWavesFired && _alive.Count == 0)
            {
                // Clear time builds up only while both conditions hold. Any living tracked monster
                // resets it on the next tick.
                _clearWait += CheckIntervalSeconds;
                if (_clearWait < Plugin.Global.Spawn.WaveClearDelaySeconds) return;
                AdvanceFloor();
                return;
            }
            if (_alive.Count > 0) _clearWait = 0f;
            // The countdown is only sent while unfired waves remain.
            if (!_allWavesFired) ShowCountdownOverPlayers(present, _activeElapsed);
        }

        // 아레나 안에 있지만 추적되지 않는 몬스터(분열 자식 등)를 추적 목록에 흡수
        private void AdoptSplitChildren()
        {
            // Adoption uses the arena radius plus the boundary margin, which is wider than
            // NearbyPlayers uses. Vertical distance is checked separately against
            // FallLeakThreshold.
            float arenaRadius = ArenaRadius + (float)Plugin.Global.Arena.BoundaryMargin;
            HashSet<Character> trackedSnapshot = new HashSet<Character>(_alive);
            foreach (Character c in Character.GetAllCharacters())
            {
                // Boss-skill summons are excluded so that they do not block the floor clear or
                // count toward maxAlive.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead() || trackedSnapshot.Contains(c) ||
                    MiniVolcanoBody.IsBody(c) || PlainsMinionsSkill.IsMinion(c))
                    continue; // 추적 중인 몬스터·플레이어·테이밍·보스 스킬 소환체 제외
                Vector3 delta = c.transform.position - transform.position;
                // 수직 이탈은 중심 거리와 따로 판정한다.
                if (Mathf.Abs(delta.y) > FallLeakThreshold ||
                    new Vector2(delta.x, delta.z).magnitude > arenaRadius) continue; // 아레나 경계 밖 + 수직 범위 밖 제외
                _alive.Add(c);
                _lastKnownPosition[c] = c.transform.position;
            }
        }

        // 사망 몬스터 제거 + 아레나 아래로 떨어진 몬스터 강제 정리 + 생존 몬스터의 마지막 위치 갱신
        private void RemoveDeadAndLeakedAlive()
        {
            for (int i = _alive.Count - 1; i >= 0; i--)
            {
                Character c = _alive[i];
                // Unity의 null 비교를 먼저 판단해 파괴된 객체는 IsDead() 호출 전에 건너뛴다
                bool isDead = c == null || c.IsDead();
                if (isDead)
                {
                    RecordDeathPosition(c);
                    _alive.RemoveAt(i);
                }
                else if (c.transform.position.y < transform.position.y - FallLeakThreshold)
                {
                    Plugin.Log.LogWarning("[Rift] 아레나 이탈(낙사 추정) 몬스터 강제 정리: " + c.name);
                    ArenaLifecycleComponent.DestroyNet(c.GetComponent<ZNetView>());
                    _alive.RemoveAt(i);
                    _lastKnownPosition.Remove(c);
                    _bosses.Remove(c);
                }
                else _lastKnownPosition[c] = c.transform.position;
            }
        }

        // 사망한 몬스터의 위치 기록 (보스는 별도 보존, 마지막 위치는 동전 드롭 폴백용)
        private void RecordDeathPosition(Character character)
        {
            Vector3 position;
            if (character != null) position = character.transform.position;
            else if (!_lastKnownPosition.TryGetValue(character, out position)) return; // 알 수 없는 소멸은 예전 몬스터 좌표로 바꾸지 않음

            _lastDeathPosition = position;
            _hasLastDeathPosition = true;
            if (_bosses.Contains(character))
            {
                _bossDeathPosition = position;
                _hasBossDeathPosition = true;
                // Setting this flag is what Tick uses to clear the swamp tier early. Only
                // characters that went into _bosses can set it.
                _bossKilled = true; // 보스 처치 클리어 티어용 트리거
            }
            _lastKnownPosition.Remove(character);
            _bosses.Remove(character);
        }

        internal int DestroyAllAlive()
        {
            int removed = 0;
            foreach (Character c in _alive)
            {
                if (c == null) continue;
                // Each destroy is wrapped on its own, so one failing monster does not stop the
                // rest. The list is cleared either way, and the return value counts only
                // successful destroys.
                try
                {
                    ArenaLifecycleComponent.DestroyNet(c.GetComponent<ZNetView>());
                    removed++;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"[Rift] 몬스터 강제 삭제 실패({c.name}): {e.Message}");
                }
            }
            _alive.Clear();
            return removed;
        }

        // 다음 층으로 진행 (startNow면 대기 없이 즉시 출발 — 강제 시작 명령)
        private void AdvanceFloor(bool startNow = false)
        {
            // Healing and the straggler sweep run on every advance, including the final clear and
            // forced advances.
            if (Plugin.Global.General.HealOnWaveClear)
                WaveClearHeal.Apply(NearbyPlayers());
            ArenaStragglerSweep.Run(transform.position, ArenaRadius + (float)Plugin.Global.Arena.BoundaryMargin,
                _floors[Mathf.Max(0, _floorIndex)].Floor, _alive.Count, NearbyPlayers().Count());

            int next = _floorIndex + 1;
            if (next >= _floors.Count)
            {
                _finished = true;
                CancelInvoke("Tick");
                // The clear flag and the return delay are written to the ZDO so that a rebuilt
                // copy of the arena can see them.
                GetComponent<ZNetView>()?.GetZDO()?.Set("Rift_Cleared", 1); // 재구성 클론 전파
                DropFirstClearCoin();

                // 기록 제출 — 이벤트 아레나는 제외. 기술트리가 있으면 직업명으로 저장.
                if (!IsEvent) SubmitSoloRecord();

                // 클리어 후 자동 귀환 (ClearReturnDelaySeconds ≤ 0이면 끔)
                int delay = Plugin.Tiers?.Find(t => t.TierId == TierId)?.ClearReturnDelaySeconds ?? 0;
                GetComponent<ZNetView>()?.GetZDO()?.Set("Rift_ClearReturnDelay", delay); // 재구성 클론 전파
                if (delay > 0) gameObject.AddComponent<Rift.Session.RiftClearReturn>().Begin(delay);
                return;
            }
            if (startNow)
            {
                _pendingFloor = next;
                StartPending();
                return;
            }

            EnterWait(next);
        }

        // 기록 제출 (runStartTime ~ 클리어 경과초)
        // 참가자: 아레나 소유자 + 같은 아레나의 파티원(세션ID로 특정).
        //  - 둘 다 있으면 2인 기록으로 제출 (이름 정렬로 순서 무관)
        //  - 한 명만 있으면 그 플레이어의 1인 기록으로 제출
        private void SubmitSoloRecord()
        {
            FindParticipants(out Player owner, out Player partner);
            // Elapsed time is measured from the first departure, so it includes the waits between
            // floors. The clear delay also counts toward it.
            float elapsed = Time.time - _runStartTime;

            if (owner != null && partner != null)
            {
                // 2인(콤비) 기록 — 입장 순서 무관
                string[] pair = { owner.GetPlayerName(), partner.GetPlayerName() };
                // Sorting case-insensitively means the same pair always builds the same duo name,
                // whichever of them opened the arena.
                System.Array.Sort(pair, System.StringComparer.OrdinalIgnoreCase);
                string duoName = $"{pair[0]} + {pair[1]}";
                Plugin.Log.LogInfo($"[Rift] 2인 기록 제출: {TierId} {duoName} {elapsed:F1}s");
                Rift.Altar.RecordStore.Submit(Rift.Altar.RecordStore.DuoKey(TierId), duoName, "", elapsed, LocalLevel());
                return;
            }
            Player solo = owner ?? partner;
            if (solo == null) { Plugin.Log.LogWarning($"[Rift] 기록 생략 — 아레나에 소유자/파티원이 없음 (소유자ID={OwnerPlayerId}, 파티원세션={PartnerPeerId})"); return; }
            // 직업명·레벨은 제출 대상이 로컬 플레이어일 때만 포함
            string jobName = ReferenceEquals(solo, Player.m_localPlayer) ? Rift.Integration.SkillTreeBridge.TryGetJobName(solo) : "";
            Plugin.Log.LogInfo($"[Rift] 1인 기록 제출: {TierId} {solo.GetPlayerName()} {elapsed:F1}s (파티원 {(PartnerPeerId != 0 ? "아레나에 없음" : "없음")})");
            Rift.Altar.RecordStore.Submit(TierId, solo.GetPlayerName(), jobName, elapsed,
                ReferenceEquals(solo, Player.m_localPlayer) ? LocalLevel() : 0);
        }

        // 로컬 플레이어 레벨 (알 수 없으면 0)
        private static int LocalLevel()
        {
            return Rift.Integration.SkillTreeBridge.TryGetPlayerLevel(out int level) ? level : 0;
        }

        // 아레나 소유자(Owner)와, 같은 아레나에 있는 파티원(PartnerPeerId와 일치하는 세션ID 소유)을 찾음
        // 솔로 전환된 아레나는 전환된 '솔로 플레이어'(_soloPlayerId)만 인정 (기록·보상 귀속)
        private void FindParticipants(out Player owner, out Player partner)
        {
            FindParticipantsRaw(out owner, out partner);
            if (!_solo) return;
            // After a solo conversion, only the converted player is kept, whether they were
            // originally the owner or the partner.
            if (owner != null && owner.GetPlayerID() != _soloPlayerId) owner = null;
            if (partner != null && partner.GetPlayerID() != _soloPlayerId) partner = null;
        }
        private void FindParticipantsRaw(out Player owner, out Player partner)
        {
            owner = null; partner = null;
            List<Player> present = NearbyPlayers().Where(p => !Rift.Session.SpectateController.IsSpectator(p)).ToList(); // 관전자는 참가자 집계 제외
            foreach (Player p in present)
            {
                if (p.GetPlayerID() == OwnerPlayerId) owner = p;
                else if (PartnerPeerId != 0 && p.GetOwner() == PartnerPeerId) partner = p;
            }
            // If the session ID does not match, any other non-spectator in range is taken as the
            // partner. In a solo-opened arena no partner is ever looked for.
            if (PartnerPeerId == 0 || partner != null) return; // 솔로거나 세션ID 매칭 성공
            foreach (Player p in present)
            {
                if (p == owner) continue;
                partner = p; // 같은 아레나에 있는 다른 플레이어 = 파티원 (세션ID로 못 찾은 경우의 폴백)
                Plugin.Log.LogInfo($"[Rift] 파티원 세션ID({PartnerPeerId})로 못 찾아 아레나 내 다른 플레이어({p.GetPlayerName()}, 소유 세션 {p.GetOwner()})를 파티원으로 처리");
                break;
            }
        }

        // 클리어 코인 드롭 신호 - 실제 감지/지급은 이 아레나 범위 안에 있는 클라이언트가 수행
        private void DropFirstClearCoin()
        {
            // An event arena does not need an owner ID. A non-event arena with no owner skips the
            // coin signal entirely.
            if (string.IsNullOrEmpty(TierId) || (OwnerPlayerId == 0 && !IsEvent))
            {
                Plugin.Log.LogWarning($"[Rift] 코인 알림 생략 - 티어ID 또는 소유자ID가 비어 있음: 티어='{TierId}' 소유자ID={OwnerPlayerId}");
                return;
            }

            Vector3 raiserSpawnPosition = ResolveCoinDropPosition(out string source);
            if (IsEvent)
            {
                // [이벤트] 아레나 반경 안 모든 플레이어에게 보상 알림
                Plugin.Log.LogInfo("[Rift] 이벤트 클리어 보상: 아레나 반경 안 모든 플레이어에게 2인 보상 알림 (티어=" + TierId + ")");
                ClearCoinRpc.Broadcast(raiserSpawnPosition, transform.position, ArenaRadius, TierId, OwnerPlayerId, 0L, true, Time.time - _runStartTime);
                return;
            }

            FindParticipants(out Player owner, out Player partner);
            long ownerPlayerId = OwnerPlayerId;
            long recipientPeerId = 0;
            // The partner session is passed only when both players are present. If only the
            // partner remains, they take the owner slot instead.
            if (owner != null && partner != null)
            {
                recipientPeerId = PartnerPeerId;
            }
            else if (owner == null && partner != null)
            {
                ownerPlayerId = partner.GetPlayerID();
            }

            ClearCoinRpc.Broadcast(raiserSpawnPosition, transform.position, ArenaRadius, TierId, ownerPlayerId, recipientPeerId, false, Time.time - _runStartTime);
        }

        // 동전 드롭 대상 위치 결정 - X/Z는 사망 위치, Y는 아레나 중심 유지
        // 보스 사망 위치를 우선하고, 없으면 마지막 사망 위치, 아레나 밖이거나 기록이 없으면 중앙으로 대체
        private Vector3 ResolveCoinDropPosition(out string source)
        {
            Vector3 center = transform.position;
            Vector3 bossLikeTarget;

            if (_hasBossDeathPosition)
            {
                bossLikeTarget = _bossDeathPosition;
                source = "보스 사망 위치";
            }
            else if (_hasLastDeathPosition)
            {
                bossLikeTarget = _lastDeathPosition;
                source = "마지막 사망 위치";
            }
            else
            {
                source = "아레나 중앙";
                return center;
            }

            // 아레나 반경 판정은 XZ 평면만 사용 (경사, 요철 오차 방지)
            Vector2 flatDelta = new Vector2(bossLikeTarget.x - center.x, bossLikeTarget.z - center.z);
            // Only the horizontal distance is tested against the plain ArenaRadius, without the
            // boundary margin.
            if (flatDelta.magnitude > ArenaRadius)
            {
                source = source + "(아레나 밖이라 중앙으로 대체)";
                return center;
            }
            // The height is taken from the arena centre, not from where the monster died.
            return new Vector3(bossLikeTarget.x, center.y, bossLikeTarget.z);
        }

        // 스포너 경유 소환의 체력·피해 보정 (보스 체력 배율 + 이벤트 인원 비례 + 파티-2 몬스터 가산)
        private void ApplyHealth(Character character, ScheduledWave wave)
        {
            float newMax = character.GetMaxHealth();
            bool adjusted = false;

            // 보스 체력 배율 (프리팹 원본 체력 × 보스 레벨 × 배율)
            TierConfig bossTier = wave.IsBoss ? Plugin.Tiers?.Find(t => t.TierId == TierId) : null;
            if (bossTier != null && bossTier.BossHealthPercent > 0)
            {
                // The boss health formula replaces the current maximum rather than scaling it.
                // Example: 5000 base health, level 3 and 40% gives 6000.
                newMax = character.m_health * Mathf.Max(1, character.GetLevel()) * (float)bossTier.BossHealthPercent / 100f;
                adjusted = true;
            }

            // 보스 공격력/받는 피해 보정
            float attackMult = 1f, dmgTakenMult = 1f; // 곱연산 — 이벤트/파티-2가 겹치면 합성. 보스·몬스터 공통(보스=티어배율 추가)
            if (bossTier != null)
            {
                attackMult *= (float)bossTier.BossDamagePercent / 100f;
                // Damage reduction is clamped to the 0..1 range, so a reduce percent above 100
                // gives 0 and never a negative value.
                dmgTakenMult *= Mathf.Clamp01(1f - (float)bossTier.BossDamageReducePercent / 100f);
            }

            // 이벤트 인원 비례 - 개설자 외 현재 인원수(_eventExtra) × 설정값
            if (IsEvent && _eventExtra >= 1)
            {
                EventConfig ev = Plugin.Global.Event;
                newMax *= 1f + (float)ev.HealthPercentPerExtraPlayer / 100f * _eventExtra; // 체력 증가
                adjusted = true;
                attackMult *= 1f + (float)ev.AttackPercentPerExtraPlayer / 100f * _eventExtra; // 공격력 증가
                dmgTakenMult *= Mathf.Max(0f, 1f - (float)Plugin.Global.General.Party2DamageTakenReducePercent / 100f); // 받는 피해 감소
            }

            // 파티-2 몬스터 보정
            if (Party2)
            {
                newMax *= 1f + (float)Plugin.Global.General.Party2MobHealthPercent / 100f;
                adjusted = true;
                attackMult *= 1f + (float)Plugin.Global.General.Party2AttackPowerPercent / 100f;                 // 공격력 증가
                dmgTakenMult *= Mathf.Max(0f, 1f - (float)Plugin.Global.General.Party2DamageTakenReducePercent / 100f); // 받는 피해 감소
            }

            // 공격력/받는 피해 배율을 ZDO 표식으로 기록
            ZDO m = character.GetComponent<ZNetView>()?.GetZDO();
            if (m != null)
            {
                // Markers are only written when they differ from 1, so unscaled monsters carry no
                // extra ZDO data.
                if (attackMult != 1f) m.Set("Rift_AtkMult", attackMult);
                if (dmgTakenMult != 1f) m.Set("Rift_TakenMult", dmgTakenMult);

                // 소환 직후 무적 — 종료 시각(ZNet 시간, ms)을 ZDO 표식으로 기록
                double invulnSec = Plugin.Global.Spawn.SpawnInvulnSeconds;
                // The invulnerability end time is stored in milliseconds of ZNet time. Example:
                // 1000.5s now plus 3s gives 1003500.
                if (invulnSec > 0) m.Set("Rift_InvulnUntil", (long)((ZNet.instance.GetTimeSeconds() + invulnSec) * 1000.0));
            }

            // Health is only rewritten when some scaling applied, and it then refills to the new
            // maximum.
            if (!adjusted) return; // 보스 배율·이벤트·파티-2 미적용 → 체력은 프리팹 원본 그대로
            character.SetMaxHealth(newMax);
            character.SetHealth(newMax);
        }

        // 몬스터 클러스터링 오프셋 — 웨이브 시간별 중심점을 고정해 같은 웨이브는 꾸러미로 등장, 보스는 넓게
        private Vector2 ClusterOffset(ScheduledWave wave)
        {
            float radius = (float)Plugin.Global.Spawn.ClusterRadius;
            if (wave.IsBoss || radius <= 0f) return UnityEngine.Random.insideUnitCircle * (ArenaRadius * 0.8f);
            // Cluster centres are keyed by wave time, so every entry sharing an At gathers around
            // one point. The dictionary is cleared each floor.
            if (!_clusterCenters.TryGetValue(wave.At, out Vector2 center))
            {
                center = UnityEngine.Random.insideUnitCircle * (ArenaRadius * 0.6f); // 원형 분포 면적 비례 샘플링 (반지름 비례 샘플은 중앙 쏠림)
                _clusterCenters[wave.At] = center;
            }
            return center + UnityEngine.Random.insideUnitCircle * radius;
        }

        // 몬스터 소환 (프리팹 복제 + 레벨/체력 보정)
        private void SpawnWave(ScheduledWave wave)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(wave.Prefab);
            if (prefab == null)
            {
                Plugin.Log.LogError($"[Rift] 웨이브 스폰 실패 — 프리팹 없음: {wave.Prefab}");
                return;
            }

            // 이벤트 현재 인원 산정 (보스 외 몬스터 수에 인원 비례 배율 적용)
            _eventExtra = IsEvent ? EventExtraPlayers() : 0;
            int spawnCount = wave.Count;
            if (_eventExtra >= 1 && !wave.IsBoss)
                spawnCount = Mathf.Max(1, Mathf.RoundToInt(wave.Count * (1f + (float)Plugin.Global.Event.MobCountPercentPerExtraPlayer / 100f * _eventExtra)));

            int spawned = 0;
            for (int i = 0; i < spawnCount; i++)
            {
                // 생존 수 상한 도달 → 이번 웨이브 나머지 스킵
                if (_alive.Count >= _maxAlive)
                {
                    Plugin.Log.LogInfo($"[Rift] maxAlive({_maxAlive}) 도달 — 이번 웨이브 나머지 스킵(대기열은 다음 슬라이스)");
                    break;
                }

                // 스폰 위치 — 중심 고정이 아니면 클러스터 오프셋
                Vector2 offset = wave.SpawnAtCenter ? Vector2.zero : ClusterOffset(wave);

                Vector3 spawnPosition = transform.position + new Vector3(offset.x, 0.5f, offset.y);
                GameObject go = Object.Instantiate(prefab, spawnPosition, Quaternion.identity);
                Character c = go.GetComponent<Character>();
                if (c != null)
                {
                    // 보스는 티어의 보스 전용 레벨(BossLevel)이 설정돼 있으면 그 값, 0(미설정)이면 웨이브 레벨 사용.
                    // 일반 몹은 [Level, LevelMax] 범위 내 무작위
                    int bossLevel = wave.IsBoss ? (Plugin.Tiers?.Find(t => t.TierId == TierId)?.BossLevel ?? 0) : 0;
                    int level = bossLevel > 0 ? bossLevel : wave.Level;
                    // An explicit LevelMax overrides the wave level for normal mobs, with the
                    // upper bound inclusive.
                    if (!wave.IsBoss && wave.LevelMax > wave.Level) level = UnityEngine.Random.Range(wave.Level, wave.LevelMax + 1);
                    // World level is added after the random roll, and bosses never receive it.
                    if (!wave.IsBoss && Plugin.Global.Spawn.UseVanillaLevelScaling && Game.m_worldLevel > 0) level += Game.m_worldLevel; // 월드 레벨을 일반 몹 레벨에 추가. 보스 제외
                    c.SetLevel(level);
                    c.m_group = RiftMonsterGroup;
                    RiftAllyPatch.Mark(c);
                    WaveMobDropPatch.Mark(c);
                    if (wave.IsBoss) Rift.Integration.CllcGuard.StripBossAffix(c); // 보스 접사 제거
                    ApplyHealth(c, wave); // 보스 체력 배율 / 이벤트 인원 증가 / 파티-2 체력 가산
                    ZDO md = go.GetComponent<ZNetView>()?.GetZDO();
                    Plugin.Log.LogInfo($"[Rift] 웨이브 소환: prefab={wave.Prefab}, 내세션={ZDOMan.GetSessionID()}, 서버={ZNet.instance.IsServer()}, 소유자={md?.GetOwner() ?? -1}, 층={(_floorIndex >= 0 ? _floors[_floorIndex].Floor : 0)}, 인원={NearbyPlayers().Count()}");
                    _alive.Add(c);
                    // The boss set uses the character's own IsBoss flag, not the wave flag, so a
                    // boss entry spawning a non-boss prefab is not tracked as a boss.
                    if (c.IsBoss()) _bosses.Add(c); // 보스 사망 위치 보존용 진짜 보스만 추적
                    if (wave.Scale > 0 && wave.Scale != 1.0) go.GetComponent<ZNetView>()?.SetLocalScale(Vector3.one * (float)wave.Scale);
                    if (!wave.IsBoss) go.AddComponent<MonsterSizeLock>().Init(prefab.transform.localScale.x, (float)Plugin.Global.Spawn.MaxSizeMultiplier); // 원래 크기 기준 최대 배율 제한. 보스 제외
                    if (wave.SpeedMult > 0 && wave.SpeedMult != 1.0)
                    {
                        c.m_speed *= (float)wave.SpeedMult;
                        c.m_walkSpeed *= (float)wave.SpeedMult;
                        c.m_runSpeed *= (float)wave.SpeedMult;
                        c.m_swimSpeed *= (float)wave.SpeedMult;
                        if (c.m_animator != null) c.m_animator.speed *= (float)wave.SpeedMult;
                    }
                }

                MonsterAI ai = go.GetComponent<MonsterAI>();
                // AI targets the closest player within twice the arena radius. If no player is
                // that close, the monster stays unalerted.
                Player closest = Player.GetClosestPlayer(spawnPosition, ArenaRadius * 2f);
                if (ai != null && closest != null)
                {
                    ai.Wakeup();
                    ai.SetAlerted(true);
                    ai.SetTarget(closest);
                }
                spawned++;
            }
            Plugin.Log.LogInfo($"[Rift] 웨이브 스폰: {wave.Prefab} x{spawned}/{spawnCount} Lv{wave.Level}");
        }

        // 이벤트 아레나의 개설자 외 현재 인원 (범위·수직 차이 안에 있는 플레이어 수 - 1)
        private int EventExtraPlayers()
        {
            ArenaLifecycleComponent arena = GetComponent<ArenaLifecycleComponent>();
            if (arena == null) return 0;

            float maxVertical = (float)Plugin.Global.Arena.BoundaryHeight;
            int inBand = 0;
            foreach (Player p in MistSkillCommon.ArenaPlayers(null, arena, ArenaRadius))
            {
                if (Mathf.Abs(p.transform.position.y - transform.position.y) <= maxVertical) inBand++;
            }
            // The opener is subtracted, and the result never goes below zero, even when nobody is
            // in range.
            return Mathf.Max(0, inBand - 1);
        }

        // 웨이브가 남아 있으면 가장 가까운 웨이브 등장까지 남은 초를 각 플레이어에게 전송
        private void ShowCountdownOverPlayers(List<Player> present, float elapsed)
        {
            ScheduledWave next = _schedule.FirstOrDefault(w => !w.Fired);
            if (next == null) return;
            int remaining = Mathf.CeilToInt(next.At - elapsed);
            // This guard stops a negative countdown from being sent after a forced fast-forward.
            if (remaining < 0) return;
            foreach (Player p in present) WaveCountdownRpc.Send(p, remaining);
        }

        private void BroadcastCenterMessage(string text)
        {
            List<Player> players = NearbyPlayers().ToList();
            foreach (Player p in players) p.Message(MessageHud.MessageType.Center, text);
        }

        // 아레나 반경 안에 있는 플레이어
        private IEnumerable<Player> NearbyPlayers()
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                // This is a 3D distance with no margin. Count, message, record and reward checks
                // all use it.
                if (Vector3.Distance(player.transform.position, transform.position) <= ArenaRadius)
                    yield return player;
            }
        }

        private class ScheduledWave
        {
            internal float At;
            internal string Prefab;
            internal int Count;
            internal int Level;
            /// <summary>
            /// A LevelMax at or below Level gives a fixed level.
            /// </summary>
            internal int LevelMax; // 0=미지정=Level 고정, >Level=[Level, LevelMax] 무작위
            internal double Scale;
            internal double SpeedMult;
            internal bool IsBoss;
            internal bool SpawnAtCenter; // 아레나 중심 소환 강제
            internal bool Fired;
        }

        private readonly HashSet<Character> _bosses = new HashSet<Character>();
        private readonly Dictionary<Character, Vector3> _lastKnownPosition = new Dictionary<Character, Vector3>();
        private float _lastForceWarnTime = float.NegativeInfinity; // 강제 시작 2차 입력 확인 창
        private readonly Dictionary<float, Vector2> _clusterCenters = new Dictionary<float, Vector2>();
    }
}
