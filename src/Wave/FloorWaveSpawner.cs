/*
 * Runs a rift arena floor by floor. It loads the tier's normal-difficulty floor list and waits for
 * a start key before each floor. Once a floor starts, a one-second Tick fires the scheduled spawn
 * entries by active elapsed time and keeps a list of the living monsters it must clear. A floor
 * advances when every entry has fired and nothing tracked is alive for the configured delay, or
 * when a tracked boss dies. After the last floor the clear is settled once per arena ZDO, and it
 * may be held while a party member is missing. SpawnerStateSync reads the progress fields and
 * FiredMask, and a takeover spawner restores them through RestoreProgress.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rift;
using Rift.Altar;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Gateway;
using Rift.Integration;
using Rift.Session;
using Rift.Util;
using UnityEngine;

namespace Rift.Wave;

/// <summary>
/// 일반 균열 층제 스폰 — 티어의 normal 난이도 층 목록을 한 층씩 재생해 몬스터를 소환.
/// 마지막 층 클리어 또는 보스 처치 → 균열 클리어.
/// </summary>
internal class FloorWaveSpawner : MonoBehaviour
{
    /// <summary>
    /// Every enabled spawner registers here: OnEnable adds it and OnDisable removes it.
    /// </summary>
    internal static readonly List<FloorWaveSpawner> Instances = [];
    /// <summary>
    /// The same radius bounds player proximity, the default circular shape, monster adoption reach
    /// and the closest-player search used for aggro.
    /// </summary>
    internal float ArenaRadius = 25f;
    /// <summary>
    /// Stays -1 until StartFloor or RestoreProgress sets it, so code that indexes _floors with it
    /// clamps with Mathf.Max(0, _floorIndex).
    /// </summary>
    internal int _floorIndex = -1;

    /// <summary>
    /// Holds one entry per spawn line of every wave on the current floor and is rebuilt by
    /// StartFloor. Entry order matters because FiredMask and RestoreProgress map bits to list
    /// positions.
    /// </summary>
    private readonly List<ScheduledWave> _schedule = [];
    private readonly WaveScatter _scatter = new();
    /// <summary>
    /// Monsters counted for floor clear. Its size is checked against _maxAlive before each
    /// individual spawn.
    /// </summary>
    private readonly List<Character> _alive = [];
    /// <summary>
    /// Recomputed by StartFloor from the floor value and the global cap.
    /// </summary>
    private int _maxAlive = 40;
    /// <summary>
    /// Last seen position of each tracked monster. RecordDeathPosition falls back to it when the
    /// Character has already been destroyed.
    /// </summary>
    private readonly Dictionary<Character, Vector3> _lastKnownPosition = [];
    /// <summary>
    /// Only monsters in this set count as the boss. When it empties after _bossKilled is set, Tick
    /// ends the floor.
    /// </summary>
    private readonly HashSet<Character> _bosses = [];
    /// <summary>
    /// Starts at negative infinity so the first force-next press always lands in the warning
    /// branch.
    /// </summary>
    private float _lastForceWarnTime = float.NegativeInfinity;

    /// <summary>
    /// A flattened spawn entry. Floor-level options are copied into each entry so SpawnWave needs
    /// no floor lookup.
    /// </summary>
    private class ScheduledWave
    {
        /// <summary>
        /// Active seconds at which the entry fires. Entries that share one At value come from the
        /// same wave and also share a cluster center and scatter key.
        /// </summary>
        internal float At;
        internal string Prefab;
        internal int Count;
        internal int Level;
        internal int LevelMax;
        internal double Scale;
        internal double SpeedMult;
        internal bool IsBoss;
        internal bool SpawnAtCenter;
        internal double SpawnHeight;
        internal double SpawnHeightMax;
        internal double MinSpacing;
        /// <summary>스폰 항목 또는 층의 Scatter — 아레나 전체에 흩뿌림.</summary>
        internal bool Scatter;
        /// <summary>
        /// The fields from here down through GroupMax are copied from the floor, not from the spawn
        /// line.
        /// </summary>
        internal int ExtraPerPlayer;
        internal bool PartyScale;
        internal double CountMult;
        internal int GroupMin;
        internal int GroupMax;
        /// <summary>
        /// Set once the entry is spawned or skipped ahead. It is persisted bit by bit through
        /// FiredMask.
        /// </summary>
        internal bool Fired;
    }

    /// <summary>
    /// Every spawned Character is put in this group.
    /// </summary>
    internal const string RiftMonsterGroup = "rift_monsters";
    internal ArenaShape Shape
    {
        // The fallback circle is built on each read, so it follows the current ArenaRadius.
        get => _shape ?? ArenaShape.Circle(ArenaRadius);
        set => _shape = value;
    }
    private ArenaShape? _shape;
    internal string TierId;
    /// <summary>
    /// OwnerPlayerId is matched against Player.GetPlayerID, while PartnerPeerId is matched against
    /// the player's network owner.
    /// </summary>
    internal long OwnerPlayerId;
    internal long PartnerPeerId;
    /// <summary>
    /// Set by ConvertToSoloIfAlone. After that, FindParticipants keeps only the player whose ID
    /// equals _soloPlayerId.
    /// </summary>
    internal bool _solo;
    internal long _soloPlayerId;
    internal bool IsEvent;
    /// <summary>
    /// Refreshed at every SpawnWave and passed to ApplyHealth for the monsters of that wave.
    /// </summary>
    private int _eventExtra;
    /// <summary>
    /// True only when a partner was set and the run was not converted to solo. It drives party
    /// health and damage scaling.
    /// </summary>
    private bool Party2 => PartnerPeerId != 0 && !_solo;

    /// <summary>normal 난이도의 층 목록.</summary>
    private List<FloorConfig> _floors;

    /// <summary>
    /// _runStartTime is taken from Time.time when the first floor starts. _activeElapsed is the
    /// wave clock of the current floor.
    /// </summary>
    internal float _runStartTime;
    internal float _activeElapsed;
    /// <summary>
    /// Refreshed every Tick and by RestoreProgress. While it is false a clear cannot happen through
    /// the empty-arena path.
    /// </summary>
    private bool _allWavesFired;
    /// <summary>
    /// While _waitingStart is true, Tick only shows hints and the next key press starts
    /// _pendingFloor.
    /// </summary>
    internal bool _waitingStart;
    internal int _pendingFloor;
    /// <summary>
    /// Set once the last floor is passed. Key presses are then ignored and the boss-kill path in
    /// Tick is skipped.
    /// </summary>
    internal bool _finished;
    /// <summary>추적 중이던 보스가 죽은 적이 있는지.
    /// 보스 웨이브 전에는 "추적 보스 0마리"가 정상 상태이므로 이걸로 구분한다.</summary>
    internal bool _bossKilled;
    /// <summary>첫 시작 입력으로 런이 시작됐는지.</summary>
    internal bool _runStarted;
    /// <summary>
    /// Adds one tick interval per waiting Tick, so the start hint repeats every 15 seconds.
    /// </summary>
    private float _waitHintTimer;
    private const float WaitHintIntervalSeconds = 15f;

    /// <summary>클리어 소요 시간(초) — 확정 보류 때 고정한 값이 있으면 그 값, 없으면 런 시작부터의 경과.</summary>
    private float ClearSeconds() => _clearSeconds > 0f ? _clearSeconds : Time.time - _runStartTime;
    /// <summary>
    /// Stays zero until a clear hold freezes the run time, so waiting for a missing member does not
    /// lengthen the record.
    /// </summary>
    private float _clearSeconds;
    /// <summary>
    /// Counts seconds with all entries fired and no monster alive, and is compared with
    /// WaveClearDelaySeconds.
    /// </summary>
    private float _clearWait;

    /// <summary>
    /// Tick adds exactly this amount to _activeElapsed, so wave At values are effectively measured
    /// in Tick steps.
    /// </summary>
    private const float CheckIntervalSeconds = 1f;

    /// <summary>승계로 생성된 스포너 — Start에서 저장된 진행 상태를 이어받는다.</summary>
    internal bool TakeoverPending;

    internal float SyncNext;

    /// <summary>2인 모드에서 아레나에 없는 파티원이 있으면 클리어 확정을 보류하고 복귀 유예를 연다.</summary>
    private bool TryBeginClearHold(ZDO zdo)
    {
        // A grace of zero or less turns the hold off. Events, solo runs, runs without a partner
        // and runs without a ZDO also finish at once.
        var graceSeconds = (float)(Plugin.Global?.Lives?.ClearRejoinGraceSeconds ?? 0);
        if (graceSeconds <= 0f || IsEvent || PartnerPeerId == 0 || _solo || zdo == null) return false;

        // 이미 보류 중이면 그 만료 시각과 고정된 소요 시간을 이어받는다.
        if (!SpawnerStateSync.TryGetHold(zdo, out var holdUntil, out var holdClearSeconds))
        {
            // A new hold opens only if someone is actually missing. An existing hold is resumed
            // without this check.
            if (!HasAbsentMember()) return false;
            // The deadline uses the shared server clock in milliseconds, so a 60-second grace
            // gives now + 60000.
            holdUntil = SpawnerStateSync.ServerNowMs() + (long)(graceSeconds * 1000f);
            // Freezes the run time at the moment the hold opens. It is written to the ZDO so a
            // takeover spawner reports the same time.
            _clearSeconds = Time.time - _runStartTime;
            SpawnerStateSync.SetHold(zdo, holdUntil, _clearSeconds);
            Plugin.Log.LogInfo($"[Rift] 최종 클리어 확정 보류 — 접속이 끊긴 파티원 복귀 대기 최대 {graceSeconds:0}초, 소요 {_clearSeconds:0.#}s 고정");
        }
        else if (holdClearSeconds > 0f)
            _clearSeconds = holdClearSeconds;
        // The routine starts in both cases, so a takeover spawner resumes a hold that already
        // exists.
        StartCoroutine(ClearHoldRoutine(holdUntil));
        return true;
    }

    /// <summary>
    /// Polls every half second until the arena is gone, another path settles the clear, the
    /// deadline passes or nobody is missing.
    /// </summary>
    private IEnumerator ClearHoldRoutine(long untilMs)
    {
        var nextHint = 0f;
        while (true)
        {
            var arena = GetComponent<ArenaLifecycleComponent>();
            if (arena == null || arena.IsDestroyed)
                yield break;
            var settledZdo = GetComponent<ZNetView>()?.GetZDO();
            // Another spawner or an earlier call may already have settled the clear. In that case
            // the routine stops without rewarding again.
            if (SpawnerStateSync.IsSettled(settledZdo))
                yield break;
            SpawnerStateSync.TouchStamp(settledZdo);

            var remainMs = untilMs - SpawnerStateSync.ServerNowMs();
            // Finalizes either at expiry or as soon as no member counts as absent, whether they
            // came back or left.
            if (remainMs <= 0 || !HasAbsentMember())
            {
                Plugin.Log.LogInfo("[Rift] 최종 클리어 확정 — " + (remainMs <= 0 ? "복귀 유예 만료" : "파티원 복귀/이탈 확인"));
                FinalizeClear();
                yield break;
            }

            if (Time.time >= nextHint)
            {
                // Shows the remaining time rounded up every five seconds; for example, 12300 ms
                // left shows 13.
                nextHint = Time.time + 5f;
                BroadcastCenterMessage(RiftReturnTexts.Get("rift_return_clear_hold")
                    .Replace("{0}", Mathf.CeilToInt(remainMs / 1000f).ToString()));
            }
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>아레나에 없는 파티원(접속 끊김 포함) 존재 여부.
    /// 아레나 멤버와 게이트 멤버를 합친 뒤, 떠난 멤버와 아레나 안 플레이어를 뺀다.</summary>
    private bool HasAbsentMember()
    {
        var arena = GetComponent<ArenaLifecycleComponent>();
        if (arena == null) return false;
        // The string IDs of arena members and gate members are merged, so a duplicate counts once.
        var memberIds = new HashSet<string>();
        foreach (var id in arena.MemberIdsCsv.Split(',')) if (id.Length > 0) memberIds.Add(id);
        // Gate members are read only when the arena has a slot and the gateway ZDO can be found
        // near this spawner.
        if (arena.SlotIndex >= 0
            && RiftGatewayRegistry.TryFindGatewayZdo(arena.SlotIndex, transform.position, out var gateZdo))
            foreach (var id in gateZdo.GetString("Rift_GateMembers", "").Split(','))
                if (id.Length > 0) memberIds.Add(id);
        // With fewer than two known IDs there is no party to wait for, so the method returns
        // false.
        if (memberIds.Count < 2) return false; // 파티원을 알 수 없으면 대기하지 않는다
        // Members who left on purpose are never waited for. Anyone within ArenaRadius, spectators
        // included, counts as present.
        foreach (var id in arena.LeftIdsCsv.Split(',')) memberIds.Remove(id);
        foreach (var p in NearbyPlayers()) memberIds.Remove(p.GetPlayerID().ToString());
        return memberIds.Count > 0;
    }

    /// <summary>최종 클리어 보상/기록 — 보스 처치 또는 마지막 층 클리어.
    /// 1인은 본인 명의, 2인은 두 사람 이름으로 기록한다.</summary>
    private void FinalizeClear()
    {
        // 확정은 한 번만 — 보상·기록이 두 번 돌지 않게 한다.
        var zdo = GetComponent<ZNetView>()?.GetZDO();
        // The settled flag on the ZDO is the single guard for rewards. AdvanceFloor and
        // ClearHoldRoutine can both reach this method.
        if (SpawnerStateSync.IsSettled(zdo))
        {
            Plugin.Log.LogWarning("[Rift] 클리어 확정이 이미 실행됨 — 보상/기록 중복 실행 건너뜀");
            return;
        }
        // The clear is marked settled before any reward step, so a re-entrant call stops at the
        // check above.
        SpawnerStateSync.MarkSettled(zdo);
        zdo?.Set("Rift_Cleared", 1);
        RiftRunStartFlag.MarkCleared(GetComponent<ArenaLifecycleComponent>());
        DropFirstClearCoin();
        // 이벤트는 기록을 올리지 않는다.
        if (!IsEvent) SubmitSoloRecord();

        // 클리어 귀환 유예 — 0 이면 끄기.
        var delay = Plugin.Tiers?.Find(t => t.TierId == TierId)?.ClearReturnDelaySeconds ?? 0;
        // The delay is stored even when it is zero; only a positive value starts RiftClearReturn.
        zdo?.Set("Rift_ClearReturnDelay", delay);
        if (delay > 0) gameObject.AddComponent<RiftClearReturn>().Begin(delay);
    }

    private void SubmitSoloRecord()
    {
        // Participants are looked up after the solo filter, so a run converted to solo submits a
        // one-player record.
        FindParticipants(out var owner, out var partner);
        var clearSeconds = ClearSeconds();
        if (owner != null && partner != null)
        {
            // 표시 이름은 알파벳 순으로 고정한다 — 누가 소유자든 같은 팀 이름이 된다.
            var ordered = new[] { owner.GetPlayerName(), partner.GetPlayerName() };
            // Sorting ignores case, so "Zed" and "amy" become "amy + Zed" whoever owns the arena.
            System.Array.Sort(ordered, System.StringComparer.OrdinalIgnoreCase);
            var displayName = ordered[0] + " + " + ordered[1];
            var key = RecordStore.DuoKey(TierId);
            Plugin.Log.LogInfo($"[Rift] 2인 기록 제출: {TierId} {displayName} {clearSeconds:F1}s");
            // Duo records carry no job name and use the local player's level.
            RecordStore.Submit(key, displayName, "", clearSeconds, LocalLevel());
            return;
        }

        var only = owner ?? partner;
        if (only == null)
        {
            Plugin.Log.LogWarning($"[Rift] 기록 생략 — 아레나에 소유자/파티원이 없음 (소유자ID={OwnerPlayerId}, 파티원세션={PartnerPeerId})");
            return;
        }
        // The job name and level are read only when the recorded player is the local player. Any
        // other player is submitted with an empty job and level 0.
        var job = only == Player.m_localPlayer ? SkillTreeBridge.TryGetJobName(only) : "";
        Plugin.Log.LogInfo($"[Rift] 1인 기록 제출: {TierId} {only.GetPlayerName()} {clearSeconds:F1}s (파티원 {(PartnerPeerId != 0 ? "아레나에 없음" : "없음")})");
        RecordStore.Submit(TierId, only.GetPlayerName(), job, clearSeconds, only == Player.m_localPlayer ? LocalLevel() : 0);
    }

    /// <summary>
    /// Returns 0 when the skill tree bridge cannot supply a level.
    /// </summary>
    private static int LocalLevel() => SkillTreeBridge.TryGetPlayerLevel(out var level) ? level : 0;

    /// <summary>아레나 안의 소유자/파티원을 찾는다. 솔로 전환 후에는 솔로 플레이어만 남긴다.</summary>
    private void FindParticipants(out Player owner, out Player partner)
    {
        // The raw lookup runs first. In solo mode it then drops anyone whose ID is not the solo
        // player's.
        FindParticipantsRaw(out owner, out partner);
        if (!_solo) return;
        if (owner != null && owner.GetPlayerID() != _soloPlayerId) owner = null;
        if (partner != null && partner.GetPlayerID() != _soloPlayerId) partner = null;
    }

    private void FindParticipantsRaw(out Player owner, out Player partner)
    {
        owner = null;
        partner = null;
        // 관전자는 아레나에 남아도 참가자가 아니다.
        var present = NearbyPlayers().Where(p => !SpectateController.IsSpectator(p)).ToList();
        foreach (var p in present)
        {
            // The owner is matched by player ID and the partner by network owner, so one player
            // cannot fill both roles.
            if (p.GetPlayerID() == OwnerPlayerId) owner = p;
            else if (PartnerPeerId != 0 && p.GetOwner() == PartnerPeerId) partner = p;
        }
        // 세션ID 매칭 실패 폴백 — 아레나 안의 소유자가 아닌 다른 플레이어를 파티원으로 본다.
        if (PartnerPeerId == 0 || partner != null) return;
        // The fallback runs only when a partner was expected and not found, and it takes the first
        // present non-owner.
        foreach (var p in present)
        {
            if (p == owner) continue;
            partner = p;
            Plugin.Log.LogInfo($"[Rift] 파티원 세션ID({PartnerPeerId})로 못 찾아 아레나 내 다른 플레이어({p.GetPlayerName()}, 소유 세션 {p.GetOwner()})를 파티원으로 처리");
            break;
        }
    }

    private void DropFirstClearCoin()
    {
        // 티어ID가 없거나, 이벤트가 아닌데 소유자ID가 없으면 생략한다.
        if (string.IsNullOrEmpty(TierId) || (OwnerPlayerId == 0 && !IsEvent))
        {
            // Non-event clears need an owner ID. Events only need the tier ID.
            Plugin.Log.LogWarning($"[Rift] 코인 알림 생략 - 티어ID 또는 소유자ID가 비어 있음: 티어='{TierId}' 소유자ID={OwnerPlayerId}");
            return;
        }
        var arenaCenter = transform.position;
        // 이벤트는 아레나 반경 안 모든 플레이어에게 보상을 알리고, 그 내용을 ZDO에 남긴다.
        if (IsEvent)
        {
            Plugin.Log.LogInfo("[Rift] 이벤트 클리어 보상: 아레나 반경 안 모든 플레이어에게 2인 보상 알림 (티어=" + TierId + ")");
            // For events, Broadcast gets the party flag, no rights peer, a Unix-seconds stamp and
            // the arena's event reward. The returned payload is kept on the ZDO.
            var broadcast = ClearCoinRpc.Broadcast(arenaCenter, transform.position, ArenaRadius, TierId,
                OwnerPlayerId, 0L, true, ClearSeconds(),
                System.DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                GetComponent<ArenaLifecycleComponent>()?.EventReward ?? "");
            GetComponent<ZNetView>()?.GetZDO()?.Set("Rift_EventClearPayload", broadcast);
        }
        else
        {
            FindParticipants(out var owner, out var partner);
            // With both present, the partner's peer receives the rights. With only the partner
            // present, the partner's ID replaces the owner. Otherwise the stored owner ID goes out
            // with no rights peer.
            var ownerId = OwnerPlayerId;
            var rightsPeerId = 0L;
            if (owner != null && partner != null)
                rightsPeerId = partner.GetOwner();
            else if (owner == null && partner != null)
                ownerId = partner.GetPlayerID();
            ClearCoinRpc.Broadcast(arenaCenter, transform.position, ArenaRadius,
                TierId, ownerId, rightsPeerId, false, ClearSeconds(), "", "");
        }
    }

    private void Start()
    {
        // A takeover spawner loads its tier ID from the saved state before the tier lookup needs
        // it.
        if (TakeoverPending) SpawnerStateSync.ApplyTier(this);
        var tier = Plugin.Tiers?.Find(t => t.TierId == TierId);
        // Without a tier, a normal difficulty or any floors, no waves run. A takeover spawner then
        // removes itself, and "deepnorth" is exempt from the error log.
        if (tier == null || !tier.Difficulties.TryGetValue("normal", out var diff) || diff.Floors.Count == 0)
        {
            if (TierId != "deepnorth") Plugin.Log.LogError($"[Rift] FloorWaveSpawner: {TierId} 층 컨피그를 찾지 못해 웨이브를 시작하지 않음");
            if (TakeoverPending) Destroy(this);
            return;
        }
        _floors = diff.Floors;
        // If saved progress applies, the spawner resumes from it instead of waiting on floor 0.
        if (TakeoverPending && SpawnerStateSync.TryApply(this))
        {
            InvokeRepeating(nameof(Tick), CheckIntervalSeconds, CheckIntervalSeconds);
            return;
        }
        EnterWait(0);
        InvokeRepeating(nameof(Tick), CheckIntervalSeconds, CheckIntervalSeconds);
    }

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    /// <summary>
    /// Every wait, first floor or later, resets the hint timer and shows the hint at once.
    /// </summary>
    private void EnterWait(int floorIndex)
    {
        _pendingFloor = floorIndex;
        _waitingStart = true;
        _waitHintTimer = 0f;
        ShowWaitHint();
    }

    /// <summary>
    /// Shows the floor number from the config, not the list index.
    /// </summary>
    private void ShowWaitHint() => BroadcastCenterMessage(RiftGuideTexts.Get("rift_start_wait_hint").Replace("{0}", _floors[_pendingFloor].Floor.ToString()));

    /// <summary>시작 키 입력 — 첫 시작·다음 층 시작·다음 웨이브 앞당기기·강제 진행.</summary>
    internal void TryStartByKey(long requesterPlayerId)
    {
        // Presses before Start has loaded floors, or after the run has finished, do nothing.
        if (_floors == null || _finished) return;

        // While waiting, a press starts the pending floor. The only exception is the first start
        // of a two-player run in which fewer than two players have entered.
        if (_waitingStart)
        {
            // 2인 개설인데 입장 기록이 2명 미만이면 첫 시작을 거부한다.
            if (!_runStarted && IsParty2NotFullyEntered())
            {
                var arenaForLog = GetComponent<ArenaLifecycleComponent>();
                var enteredCountForLog = -1;
                if (arenaForLog != null)
                    RiftRunStartFlag.TryGetEnteredCount(arenaForLog.SlotIndex, out enteredCountForLog);
                Plugin.Log.LogInfo($"[Rift][시작거부] 사유=2인 개설인데 입장 기록 2명 미만 요청자={requesterPlayerId} 파티원수={SkillTreeBridge.GetOtherPartyPeerIds().Count} EnteredKey={enteredCountForLog} 아레나 안 인원={NearbyPlayers().Count()} slot={(arenaForLog != null ? arenaForLog.SlotIndex : -1)}");
                // The refusal is sent only to the player who pressed. The log above gathers counts
                // for diagnosis.
                foreach (var p in Player.GetAllPlayers())
                    if (p.GetPlayerID() == requesterPlayerId) { ((Character)p).Message(MessageHud.MessageType.Center, RiftReturnTexts.Get("rift_return_party_not_entered")); break; }
                return;
            }
            StartPending();
            return;
        }

        // Tracking is refreshed first so dead or leaked monsters do not block the press.
        RemoveDeadAndLeakedAlive();
        AdoptSplitChildren();

        // While monsters are alive, the press either forces the next floor or tells the presser
        // that monsters remain.
        if (_alive.Count > 0)
        {
            if (!TryForceNext(requesterPlayerId))
                NotifyRequester(requesterPlayerId, RiftGuideTexts.Get("rift_start_monsters_left"));
            return;
        }

        var nextWave = _schedule.FirstOrDefault(w => !w.Fired);
        // With every entry already fired and nothing alive, the press advances the floor at once,
        // without a wait.
        if (nextWave == null) { AdvanceFloor(true); return; }
        // Pulls the next wave forward. For example, with elapsed 12 and next At 30, the clock
        // jumps to 30 and every unfired entry with At ≤ 30 fires now.
        if (_activeElapsed < nextWave.At) _activeElapsed = nextWave.At;
        foreach (var wave in _schedule)
        {
            if (wave.Fired || wave.At > nextWave.At) continue;
            wave.Fired = true;
            SpawnWave(wave);
        }
    }

    /// <summary>강제 진행 — 설정이 켜져 있고, 보스 층이 아니며, 모든 웨이브가 소환된 뒤
    /// 확인 시간 안에 한 번 더 눌러야 동작한다.</summary>
    private bool TryForceNext(long requesterPlayerId)
    {
        // Returns false only when the feature is off, so the caller shows the monsters-left
        // message. Every other outcome counts as handled.
        var cfg = Plugin.Global.ForceNext;
        if (cfg == null || !cfg.Enabled) return false;

        // 보스 층은 강제 진행할 수 없다.
        var currentFloor = _floors[Mathf.Max(0, _floorIndex)];
        // A floor is a boss floor if it is flagged as one or if any of its spawns is a boss.
        if (currentFloor.IsBossFloor || currentFloor.Waves.Any(w => w.Spawns.Any(s => s.IsBoss)))
        { NotifyRequester(requesterPlayerId, RiftGuideTexts.Get("rift_force_boss")); return true; }

        // 아직 소환하지 않은 웨이브가 남아 있으면 다음 단계로 건너뛰지 않는다.
        if (_schedule.Any(w => !w.Fired))
        { NotifyRequester(requesterPlayerId, RiftGuideTexts.Get("rift_force_waves_left")); return true; }

        // 강제 진행은 남은 몬스터를 모두 정리하므로, 한 번 더 눌러 확인받는다.
        var window = Mathf.Max(1f, (float)cfg.ConfirmWindowSeconds);
        // A press outside the window only warns and stamps the time. With a 5-second window, a
        // press at 100 warns, one at 103 executes and one at 107 warns again.
        if (Time.time - _lastForceWarnTime > window)
        {
            _lastForceWarnTime = Time.time;
            NotifyRequester(requesterPlayerId, RiftGuideTexts.Get("rift_force_warn")
                .Replace("{0}", _alive.Count.ToString())
                .Replace("{1}", window.ToString("0")));
            return true;
        }
        // Resets the stamp so the next force needs a new warning.
        _lastForceWarnTime = float.NegativeInfinity;

        var floorNo = _floors[Mathf.Max(0, _floorIndex)].Floor;
        // The log uses the requester's ID when no matching player is loaded.
        var requester = requesterPlayerId.ToString();
        foreach (var p in Player.GetAllPlayers())
            if (p.GetPlayerID() == requesterPlayerId)
            { requester = p.GetPlayerName() + "(" + requesterPlayerId + ")"; break; }
        // The tracked count is taken before destruction and passed on to the ZDO sweep.
        var cleanedAlive = _alive.Count;
        var destroyed = DestroyAllAlive();
        // ZDO를 다시 스캔해 추적 밖에 남은 몬스터까지 정리한다.
        var swept = ArenaStragglerSweep.Run(transform.position,
            ArenaRadius + (float)Plugin.Global.Arena.BoundaryMargin, floorNo,
            cleanedAlive, NearbyPlayers().Count());
        Plugin.Log.LogWarning($"[Rift] 강제 다음 시작: 층={floorNo}, 웨이브={_schedule.Count}/{_schedule.Count}, 정리한 몬스터 {destroyed + swept}마리(추적 {destroyed}, ZDO 잔존 {swept}), 누른 사람={requester}");
        BroadcastCenterMessage(RiftGuideTexts.Get("rift_force_done"));
        // Forcing starts the next floor at once instead of entering the wait state.
        AdvanceFloor(true);
        return true;
    }

    private void StartPending()
    {
        _waitingStart = false;
        // The first start records the run start time, marks the arena and may convert the run to
        // solo; later floors skip all of this.
        if (!_runStarted)
        {
            _runStarted = true;
            _runStartTime = Time.time;
            // 실제 시작을 아레나에 기록한다.
            RiftRunStartFlag.Mark(GetComponent<ArenaLifecycleComponent>());
            ConvertToSoloIfAlone();
        }
        // The next-floor message is not shown for floor index 0.
        if (_pendingFloor > 0) BroadcastCenterMessage(RiftLocalization.Get("rift_next_floor", _floors[_pendingFloor].Floor));
        StartFloor(_pendingFloor);
    }

    /// <summary>2인 개설이지만 시작 시 아레나 안에 1명뿐이면 솔로로 전환한다.</summary>
    private void ConvertToSoloIfAlone()
    {
        if (IsEvent || PartnerPeerId == 0) return;
        var arena = GetComponent<ArenaLifecycleComponent>();
        if (arena == null || !arena.IsParty2()) return;
        var present = NearbyPlayers().ToList();
        // Solo conversion needs exactly one player within ArenaRadius.
        if (present.Count != 1) return;
        _solo = true;
        _soloPlayerId = present[0].GetPlayerID();
        arena.MarkSolo();
        Plugin.Log.LogInfo("[Rift] Shift+F — 2인 개설이지만 아레나 안 1명 → 솔로 전환");
    }

    /// <summary>2인 개설인데 입장 기록이 2명 미만인지.</summary>
    private bool IsParty2NotFullyEntered()
    {
        if (IsEvent || PartnerPeerId == 0) return false;
        var arena = GetComponent<ArenaLifecycleComponent>();
        if (arena == null || !arena.IsParty2() || arena.SlotIndex < 0) return false;
        // The start is blocked only when an entered count exists and is below 2. If no count is
        // stored, the start is allowed.
        return RiftRunStartFlag.TryGetEnteredCount(arena.SlotIndex, out var entered) && entered < 2;
    }

    /// <summary>
    /// The message goes only to a loaded player whose ID matches.
    /// </summary>
    private void NotifyRequester(long playerId, string text)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p.GetPlayerID() == playerId) { ((Character)p).Message(MessageHud.MessageType.TopLeft, text); break; }
    }

    private void StartFloor(int index)
    {
        // Clears the schedule, cluster centers and scatter state so positions from the previous
        // floor are not reused.
        _floorIndex = index;
        _schedule.Clear();
        _clusterCenters.Clear();
        _scatter.Clear();
        _allWavesFired = false;
        var floor = _floors[index];

        // === 최대 생존 몬스터 수(슬라이스) ===
        //   동시에 필드에 존재할 수 있는 몬스터 수를 N 이하로 조절한다.
        //   층 MaxAlive, 전역 GlobalMaxAlive가 더 낮으면 그 값.
        _maxAlive = floor.MaxAlive;
        // For example, a floor value of 60 with a global cap of 40 gives 40. A global value of 0
        // or less leaves the floor value.
        var global = Plugin.Global.Spawn.GlobalMaxAlive;
        if (global > 0 && global < _maxAlive) _maxAlive = global;

        _clearWait = 0f;
        // Each spawn line of a wave becomes one entry with that wave's At. A floor-level Scatter
        // turns scatter on for every entry.
        foreach (var wave in floor.Waves)
            foreach (var spawn in wave.Spawns)
                _schedule.Add(new ScheduledWave
                {
                    At = (float)wave.At,
                    Prefab = spawn.Prefab,
                    Count = spawn.Count,
                    Level = spawn.Level,
                    LevelMax = spawn.LevelMax,
                    Scale = spawn.Scale,
                    SpeedMult = spawn.SpeedMult,
                    IsBoss = spawn.IsBoss,
                    SpawnAtCenter = spawn.SpawnAtCenter,
                    SpawnHeight = spawn.SpawnHeight,
                    SpawnHeightMax = spawn.SpawnHeightMax,
                    MinSpacing = spawn.MinSpacing,
                    Scatter = spawn.Scatter || floor.Scatter,
                    ExtraPerPlayer = floor.ExtraPerPlayer,
                    PartyScale = floor.PartyScale,
                    CountMult = floor.CountMult,
                    GroupMin = floor.GroupMin,
                    GroupMax = floor.GroupMax,
                });
        // The wave clock restarts at zero for each floor.
        _activeElapsed = 0f;
        Plugin.Log.LogInfo($"[Rift] {floor.Floor}층 시작 — 웨이브 {_schedule.Count}개, maxAlive={_maxAlive}");
    }

    internal int AliveCount => _alive.Count;
    internal bool AllWavesFired => _allWavesFired;

    /// <summary>소환된 웨이브를 비트마스크로(최대 63개).</summary>
    internal long FiredMask()
    {
        // Bit i stands for schedule entry i, so entries 0 and 2 fired give 5. Entries at index 63
        // or above are not recorded.
        long mask = 0L;
        for (int i = 0; i < _schedule.Count && i < 63; i++)
            if (_schedule[i].Fired) mask |= 1L << i;
        return mask;
    }

    /// <summary>저장된 진행 상태(층·소환된 웨이브·경과 시간)를 복원하고 아레나 안 몬스터를 다시 추적한다.</summary>
    internal void RestoreProgress(int floorIndex, long firedMask, float activeElapsed, bool waiting, int pendingFloor, bool bossKilled, bool runStarted, float runStartTime)
    {
        _runStarted = runStarted;
        _runStartTime = runStartTime;
        _bossKilled = bossKilled;
        // A run that was waiting or never started goes back to waiting on the saved pending floor,
        // clamped to the list.
        if (waiting || floorIndex < 0)
        {
            _floorIndex = floorIndex;
            EnterWait(Mathf.Clamp(pendingFloor, 0, _floors.Count - 1));
        }
        else
        {
            // StartFloor rebuilds the schedule, after which the saved bits are laid back over it
            // in order.
            StartFloor(Mathf.Min(floorIndex, _floors.Count - 1));
            for (int i = 0; i < _schedule.Count && i < 63; i++)
                _schedule[i].Fired = (firedMask & (1L << i)) != 0;
            // Restored after StartFloor, because StartFloor zeroes the clock.
            _activeElapsed = activeElapsed;
            _allWavesFired = _schedule.All(w => w.Fired);
        }
        // Monsters already in the arena are adopted again. Here every alive IsBoss character is
        // tracked as a boss, even without the design-health marker.
        AdoptSplitChildren();
        foreach (var ch in _alive)
            if (ch != null && ch.IsBoss()) _bosses.Add(ch);
    }

    private void Tick()
    {
        var arena = GetComponent<ArenaLifecycleComponent>();
        // Once the arena is gone or destroyed, the repeating Tick cancels itself.
        if (arena == null || arena.IsDestroyed) { CancelInvoke(nameof(Tick)); return; }

        RemoveDeadAndLeakedAlive();
        AdoptSplitChildren();

        // 보스 처치 감지 → 남은 몬스터를 지우고 다음 단계로.
        if (_bossKilled && _bosses.Count == 0 && !_finished)
        {
            // Before the boss wave, an empty boss set is normal and _bossKilled stays false, so
            // this path needs a boss death. If floors remain, AdvanceFloor enters the wait state.
            Plugin.Log.LogInfo($"[Rift] {TierId} 보스 처치 — 남은 몬스터 제거 후 균열 클리어");
            DestroyAllAlive();
            AdvanceFloor();
            return;
        }

        var present = NearbyPlayers().ToList();
        // With nobody in range, the clock stops, no wave fires and no state is written.
        if (present.Count == 0) return;
        SpawnerStateSync.TickWrite(this, present);

        // 시작을 기다리는 상태면 다른 진행 로직은 모두 멈춘다.
        if (_waitingStart)
        {
            _waitHintTimer += CheckIntervalSeconds;
            if (_waitHintTimer >= WaitHintIntervalSeconds) { _waitHintTimer = 0f; ShowWaitHint(); }
            return;
        }

        // 전멸 일시정지(옵션) — 아레나 안 플레이어가 모두 죽었으면 멈춘다.
        if (Plugin.Global.Lives.PauseWaveOnAllDead && present.All(p => p.IsDead()))
            return;

        // Elapsed grows only on Ticks that get past the wait, no-players and all-dead checks
        // above.
        _activeElapsed += CheckIntervalSeconds;
        foreach (var wave in _schedule)
        {
            if (wave.Fired || _activeElapsed < wave.At) continue;
            // A blocked entry stays unfired and is retried on the next Tick.
            if (AshHolyBlock.IsBlockedAt(transform.position, wave.Prefab)) continue;
            wave.Fired = true;
            SpawnWave(wave);
        }

        _allWavesFired = _schedule.All(w => w.Fired);
        if (_allWavesFired && _alive.Count == 0)
        {
            _clearWait += CheckIntervalSeconds;
            // With a delay of 3, the floor advances on the third consecutive empty Tick.
            if (_clearWait < Plugin.Global.Spawn.WaveClearDelaySeconds) return;
            AdvanceFloor();
        }
        else
        {
            // The empty-arena wait restarts whenever a monster is tracked again.
            if (_alive.Count > 0) _clearWait = 0f;
        }

        // The countdown is sent only while entries remain unfired.
        if (!_allWavesFired) ShowCountdownOverPlayers(present, _activeElapsed);
    }

    /// <summary>아레나 안에서 새로 생긴 몬스터(분열체·소환물 등)를 생존 목록에 편입한다 —
    /// 그래야 클리어 판정이 이들까지 센다.</summary>
    private void AdoptSplitChildren()
    {
        // Horizontal reach is the radius plus the boundary margin, the same bound the straggler
        // sweep uses.
        var reach = ArenaRadius + (float)Plugin.Global.Arena.BoundaryMargin;
        var tracked = new HashSet<Character>(_alive);
        foreach (var m in Character.GetAllCharacters())
        {
            // Players, tamed and dead characters, already tracked monsters, volcano bodies and
            // plains minions are never adopted.
            if (m == null || m.IsPlayer() || m.IsTamed() || m.IsDead() || tracked.Contains(m)
                || MiniVolcanoBody.IsBody(m) || PlainsMinionsSkill.IsMinion(m)) continue;
            var offset = m.transform.position - transform.position;
            // A monster more than 30 units above or below the spawner, or outside the horizontal
            // reach, is ignored.
            if (Mathf.Abs(offset.y) > FallLeakThreshold || new Vector2(offset.x, offset.z).magnitude > reach) continue;
            _alive.Add(m);
            _lastKnownPosition[m] = m.transform.position;
            // 보스 추적은 설계 체력이 심긴 보스만.
            if (m.IsBoss() && m.GetComponent<ZNetView>()?.GetZDO()?.GetFloat("Rift_BossDesignMax", 0f) > 0f) _bosses.Add(m);
        }
    }

    /// <summary>아레나 바닥보다 이만큼 아래로 떨어진 몬스터는 사망으로 세지 않고 즉시 삭제한다.</summary>
    private const float FallLeakThreshold = 30f;

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip the following element.
    /// </summary>
    private void RemoveDeadAndLeakedAlive()
    {
        for (int i = _alive.Count - 1; i >= 0; i--)
        {
            var ch = _alive[i];
            // Dead or destroyed monsters are removed from tracking, and a boss among them is
            // recorded as killed.
            if (ch == null || ch.IsDead()) { RecordDeathPosition(ch); _alive.RemoveAt(i); continue; }
            // A monster more than 30 units below the spawner is destroyed on the network. It never
            // counts as a kill, so a fallen boss does not clear the run.
            if (ch.transform.position.y < transform.position.y - FallLeakThreshold)
            {
                Plugin.Log.LogWarning("[Rift] 아레나 이탈(낙사 추정) 몬스터 강제 정리: " + ch.name);
                ArenaLifecycleComponent.DestroyNet(ch.GetComponent<ZNetView>());
                _alive.RemoveAt(i);
                _lastKnownPosition.Remove(ch);
                _bosses.Remove(ch);
            }
            else
            {
                _lastKnownPosition[ch] = ch.transform.position;
            }
        }
    }

    /// <summary>죽거나 사라진 몬스터의 추적 기록을 정리 — 추적 중인 보스였으면 보스 처치로 기록한다.</summary>
    private void RecordDeathPosition(Character character)
    {
        // A destroyed Character has no usable transform, so the stored position is used instead.
        // Without one, nothing is recorded.
        Vector3 pos;
        if (character != null) pos = character.transform.position;
        else if (!_lastKnownPosition.TryGetValue(character, out pos)) return;

        // 추적 중인 보스를 처치하면 보스 처치로 끝낸다.
        if (_bosses.Contains(character))
            _bossKilled = true;
        _lastKnownPosition.Remove(character);
        _bosses.Remove(character);
    }

    /// <summary>현재 생존 몬스터를 모두 즉시 제거하고, 제거한 수를 돌려준다.</summary>
    internal int DestroyAllAlive()
    {
        // Null entries are skipped. Failures are logged and not counted, and the list is cleared
        // either way.
        int destroyed = 0;
        foreach (var ch in _alive)
        {
            if (ch == null) continue;
            try { ArenaLifecycleComponent.DestroyNet(ch.GetComponent<ZNetView>()); destroyed++; }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[Rift] 몬스터 강제 삭제 실패({ch.name}): {ex.Message}"); }
        }
        _alive.Clear();
        return destroyed;
    }

    private void AdvanceFloor(bool startNow = false)
    {
        // Healing and the straggler sweep run on every advance, including the last floor.
        if (Plugin.Global.General.HealOnWaveClear)
            WaveClearHeal.Apply(NearbyPlayers());

        // 층 정리 — ZDO 재스캔으로 추적 밖에 남은 몬스터까지 처리한다.
        ArenaStragglerSweep.Run(transform.position, ArenaRadius + (float)Plugin.Global.Arena.BoundaryMargin,
            _floors[Mathf.Max(0, _floorIndex)].Floor, _alive.Count, NearbyPlayers().Count());

        // Passing the last index finishes the run. Otherwise the next floor either starts at once
        // or waits for a key.
        int next = _floorIndex + 1;
        if (next >= _floors.Count)
        {
            _finished = true;
            // Tick stops before settling, so nothing more spawns during a clear hold.
            CancelInvoke(nameof(Tick));

            var endZdo = GetComponent<ZNetView>()?.GetZDO();
            // 이미 확정된 클리어면 아무것도 하지 않는다.
            if (SpawnerStateSync.IsSettled(endZdo)) return;
            // A hold defers FinalizeClear to ClearHoldRoutine. Without a hold the clear is
            // finalized now.
            if (TryBeginClearHold(endZdo)) return;
            FinalizeClear();
        }
        else if (startNow)
        {
            _pendingFloor = next;
            StartPending();
        }
        else
        {
            EnterWait(next);
        }
    }

    /// <summary>
    /// Multipliers from the boss tier, the event and party mode multiply together. Only health
    /// changes rewrite max health.
    /// </summary>
    internal static void ApplyHealth(Character character, bool isBoss, string tierId, bool isEvent, int eventExtra, bool party2)
    {
        var nominalMax = character.GetMaxHealth();
        var designMax = nominalMax;
        var changed = false;
        float atkMult = 1f, takenMult = 1f;

        var tier = isBoss ? Plugin.Tiers?.Find(t => t.TierId == tierId) : null;
        if (tier != null)
        {
            // 보스 체력 = 기본 체력 × 레벨 × 티어 보스 체력 퍼센트.
            if (tier.BossHealthPercent > 0)
            {
                // For example, base health 1000, level 3 and 150 percent give 4500. Levels below 1
                // count as 1.
                designMax = character.m_health * Mathf.Max(1, character.GetLevel())
                    * (float)tier.BossHealthPercent / 100f;
                changed = true;
            }
            // 보스 전용 공격력/받는 피해 보정.
            atkMult *= (float)tier.BossDamagePercent / 100f;
            // A 30 percent reduction gives 0.7; 120 percent is clamped to 0.
            takenMult *= Mathf.Clamp01(1f - (float)tier.BossDamageReducePercent / 100f);
        }

        // 이벤트 균열: 추가 인원 1명당 체력·공격력 퍼센트 가산.
        if (isEvent && eventExtra >= 1)
        {
            var evt = Plugin.Global.Event;
            // With two extra players at 25 percent each, design health is multiplied by 1.5.
            designMax *= 1f + (float)evt.HealthPercentPerExtraPlayer / 100f * eventExtra;
            changed = true;
            atkMult *= 1f + (float)evt.AttackPercentPerExtraPlayer / 100f * eventExtra;
            takenMult *= Mathf.Max(0f, 1f - (float)Plugin.Global.General.Party2DamageTakenReducePercent / 100f);
        }

        // 2인 모드: 보스와 일반 몬스터 체력을 동일 배율로 보강.
        if (party2)
        {
            // Party scaling applies to bosses and ordinary monsters alike.
            designMax *= 1f + (float)Plugin.Global.General.Party2MobHealthPercent / 100f;
            changed = true;
            atkMult *= 1f + (float)Plugin.Global.General.Party2AttackPowerPercent / 100f;
            takenMult *= Mathf.Max(0f, 1f - (float)Plugin.Global.General.Party2DamageTakenReducePercent / 100f);
        }

        // 공격력/받는 피해 보정은 ZDO에 심는다.
        var hitZdo = character.GetComponent<ZNetView>()?.GetZDO();
        if (hitZdo != null)
        {
            // Multipliers are written to the ZDO only when they differ from 1.
            if (atkMult != 1f) hitZdo.Set("Rift_AtkMult", atkMult);
            if (takenMult != 1f) hitZdo.Set("Rift_TakenMult", takenMult);
        }

        // 체력 보정이 없으면 최대 체력은 손대지 않는다.
        if (!changed) return;

        // Current health is set to the new maximum, so a monster starts at full scaled health.
        character.SetMaxHealth(designMax);
        character.SetHealth(designMax);

        if (isBoss)
        {
            if (hitZdo != null)
            {
                // This key is the marker AdoptSplitChildren checks before it tracks a boss.
                hitZdo.Set("Rift_BossDesignMax", designMax);
            }
            Plugin.Log.LogInfo($"[Rift] 보스 최대 체력 적용: {character.name} 설정 {designMax:N0} / 실제 {character.GetMaxHealth():N0} (레벨 {character.GetLevel()}, 받는피해x{takenMult:0.##})");
            // 설계 체력을 가드 컴포넌트에도 넘긴다.
            var th = character.GetComponent<BossHealthGuard>() ?? character.gameObject.AddComponent<BossHealthGuard>();
            th.DesignMax = designMax;
        }
    }

    /// <summary>웨이브별 묶음 중심 — 첫 마리가 정하고 나머지가 이 중심 주변에 모인다(ClusterRadius).</summary>
    private readonly Dictionary<float, Vector2> _clusterCenters = new();

    /// <summary>
    /// Bosses and a zero radius get an independent random point. Other entries gather around a
    /// center chosen once per At value.
    /// </summary>
    private Vector2 ClusterOffset(ScheduledWave wave)
    {
        var radius = (float)Plugin.Global.Spawn.ClusterRadius;
        // 보스 웨이브나 ClusterRadius=0이면 아레나 안 무작위 지점.
        if (wave.IsBoss || radius <= 0f) return Shape.RandomPoint(0.8f);
        if (!_clusterCenters.TryGetValue(wave.At, out var center))
        {
            center = Shape.RandomPoint(0.6f);
            _clusterCenters[wave.At] = center;
        }
        // The offset lies within ClusterRadius of the shared center.
        return center + Random.insideUnitCircle * radius;
    }

    private void SpawnWave(ScheduledWave wave)
    {
        // A missing prefab spawns nothing. The entry is already marked fired, so it is not
        // retried.
        var prefab = ZNetScene.instance.GetPrefab(wave.Prefab);
        if (prefab == null) { Plugin.Log.LogError($"[Rift] 웨이브 스폰 실패 — 프리팹 없음: {wave.Prefab}"); return; }

        // 수동 소환된 보스가 이미 살아 있으면 보스 웨이브를 건너뛴다.
        if (wave.IsBoss && AshManualBoss.HasSetupBoss(GetComponent<ArenaLifecycleComponent>(), null))
        { Plugin.Log.LogWarning($"[Rift] 이미 살아 있는 수동 소환 균열 보스가 있어 보스 웨이브({wave.Prefab})를 소환하지 않음"); return; }

        _eventExtra = IsEvent ? EventExtraPlayers() : 0;
        var spawnCount = wave.Count;
        var party = wave.PartyScale && !wave.IsBoss;
        // Party scaling counts in-arena players as extras + 1; for example, three players give 3.
        var countMobileExtra = party ? EventExtraPlayers() : 0;
        var spawnConfig = Plugin.Global.Spawn;
        if (party)
            spawnCount = PartyScale.Count(wave.Count, wave.CountMult, countMobileExtra + 1, spawnConfig.PartyCountMult2, spawnConfig.PartyCountMult3Plus);
        else if (wave.ExtraPerPlayer > 0 && !wave.IsBoss)
            // 층 규칙: 추가 인원당 마리 수 가산(보스 제외).
            spawnCount += wave.ExtraPerPlayer * EventExtraPlayers();
        else if (_eventExtra >= 1 && !wave.IsBoss)
            // 이벤트: 추가 인원 비율만큼 일반 몬스터 마리 수 보강.
            spawnCount = Mathf.Max(1, Mathf.RoundToInt(wave.Count * (1f + (float)Plugin.Global.Event.MobCountPercentPerExtraPlayer / 100f * _eventExtra)));

        var arenaLifecycle = GetComponent<ArenaLifecycleComponent>();
        // Spawned objects are kept across restarts only when the arena supports continuation.
        var persistsAcrossRestart = arenaLifecycle != null && arenaLifecycle.SupportsContinuation();
        var spawned = 0;
        // Center and boss spawns never scatter.
        var scatter = wave.Scatter && !wave.SpawnAtCenter && !wave.IsBoss;
        // 무리 소환(잡몹만): 무리 중심을 뽑아 그 주변에 GroupMin~GroupMax 마리씩 떨어뜨린다.
        var group = wave.GroupMax >= 2 && !wave.SpawnAtCenter && !wave.IsBoss;
        int groupLeft = 0;
        Vector3 groupCenter = Vector3.zero;
        for (int i = 0; i < spawnCount; i++)
        {
            // When the cap is reached the loop stops, and the count for this entry is not spawned
            // in full.
            if (_alive.Count >= _maxAlive)
            { Plugin.Log.LogInfo($"[Rift] maxAlive({_maxAlive}) 도달 — 이번 웨이브 나머지 스킵(대기열은 다음 슬라이스)"); break; }
            Vector3 pos;
            if (group)
            {
                // A new group center is picked once the current group has been used up.
                if (groupLeft <= 0)
                {
                    if (scatter) groupCenter = _scatter.Pick(transform.position, Shape, wave.At, (float)wave.MinSpacing, wave.SpawnHeight, wave.SpawnHeightMax);
                    else
                    {
                        var wg = ClusterOffset(wave);
                        groupCenter = transform.position + new Vector3(wg.x, 0.5f + (float)wave.SpawnHeight, wg.y);
                    }
                    // The group size is at least 2; with GroupMin 1 and GroupMax 4 it is 2, 3 or
                    // 4.
                    groupLeft = Random.Range(Mathf.Max(2, wave.GroupMin), wave.GroupMax + 1);
                }
                groupLeft--;
                var g = Random.insideUnitCircle * (float)spawnConfig.GroupRadius;
                pos = groupCenter + new Vector3(g.x, 0f, g.y);
            }
            else
            {
                // Center spawns use no offset, and scatter positions are replaced just below.
                var offset = (wave.SpawnAtCenter || scatter) ? Vector2.zero : ClusterOffset(wave);
                pos = transform.position + new Vector3(offset.x, 0.5f + (float)wave.SpawnHeight, offset.y);
                if (scatter) pos = _scatter.Pick(transform.position, Shape, wave.At, (float)wave.MinSpacing, wave.SpawnHeight, wave.SpawnHeightMax);
            }
            var spawnedGo = Object.Instantiate(prefab, pos, Quaternion.identity);
            // RiftPersist.Keep is called on each spawned object only while persistsAcrossRestart
            // is true.
            if (persistsAcrossRestart) RiftPersist.Keep(spawnedGo);

            if (wave.SpawnHeight > 0)
                spawnedGo.AddComponent<FlyerArenaClamp>().Init(GetComponent<ArenaLifecycleComponent>());

            var ch = spawnedGo.GetComponent<Character>();
            if (ch != null)
            {
                // A positive tier boss level overrides the entry level for bosses.
                var bossDesignLevel = wave.IsBoss ? Plugin.Tiers?.Find(t => t.TierId == TierId)?.BossLevel ?? 0 : 0;
                var level = bossDesignLevel > 0 ? bossDesignLevel : wave.Level;
                // The level range is inclusive; Level 2 with LevelMax 4 picks 2, 3 or 4.
                if (!wave.IsBoss && wave.LevelMax > wave.Level)
                    level = Random.Range(wave.Level, wave.LevelMax + 1);
                if (party)
                    level += PartyScale.LevelBonus(countMobileExtra + 1, spawnConfig.PartyLevelPerExtra);
                // 설정 시 월드 레벨 보정을 더한다(보스 제외).
                if (!wave.IsBoss && spawnConfig.UseVanillaLevelScaling && Game.m_worldLevel > 0)
                    level += Game.m_worldLevel;
                // The level is set before ApplyHealth, which reads it for boss health.
                ch.SetLevel(level);
                ch.m_group = RiftMonsterGroup;              // 균열 몬스터 그룹
                RiftAllyPatch.Mark(ch);                     // 아군 태그
                var wzdo = spawnedGo.GetComponent<ZNetView>()?.GetZDO();
                WaveMobDropPatch.Mark(ch);                  // 웨이브 몬스터 드랍 표시
                if (wave.IsBoss) CllcGuard.StripBossAffix(ch); // 보스 접사 제거
                ApplyHealth(ch, wave.IsBoss, TierId, IsEvent, _eventExtra, Party2);
                Plugin.Log.LogInfo($"[Rift] 웨이브 소환: prefab={wave.Prefab}, 내세션={ZDOMan.GetSessionID()}, 서버={ZNet.instance.IsServer()}, 소유자={wzdo?.GetOwner() ?? -1}, 층={(_floorIndex >= 0 ? _floors[_floorIndex].Floor : 0)}, 인원={NearbyPlayers().Count()}");
                _alive.Add(ch);
                // Tracked here by IsBoss alone; bosses adopted later also need the design-health
                // key.
                if (ch.IsBoss()) _bosses.Add(ch);
                // Scales of 0 or 1 leave the size unchanged.
                if (wave.Scale > 0 && wave.Scale != 1d)
                    spawnedGo.GetComponent<ZNetView>()?.SetLocalScale(Vector3.one * (float)wave.Scale);
                // 크기 상한 고정(보스 제외).
                if (!wave.IsBoss)
                    spawnedGo.AddComponent<MonsterSizeLock>().Init(prefab.transform.localScale.x, (float)spawnConfig.MaxSizeMultiplier);
                // Movement and animation speed are multiplied together so motion stays in step.
                if (wave.SpeedMult > 0 && wave.SpeedMult != 1d)
                {
                    ch.m_speed *= (float)wave.SpeedMult;
                    ch.m_walkSpeed *= (float)wave.SpeedMult;
                    ch.m_runSpeed *= (float)wave.SpeedMult;
                    ch.m_swimSpeed *= (float)wave.SpeedMult;
                    if (ch.m_animator != null) ch.m_animator.speed *= (float)wave.SpeedMult;
                }
            }
            // 즉시 어그로 — 가장 가까운 플레이어
            var monsterAI = spawnedGo.GetComponent<MonsterAI>();
            // Aggro targets the closest player within twice the arena radius, measured from the
            // spawn point.
            var target = Player.GetClosestPlayer(pos, ArenaRadius * 2f);
            if (monsterAI != null && target != null)
            {
                monsterAI.Wakeup();
                monsterAI.SetAlerted(true);
                monsterAI.SetTarget(target);
            }
            // Every non-boss monster with MonsterAI also gets MistHatchHunter, whether or not it
            // found a target.
            if (monsterAI != null && !wave.IsBoss)
                spawnedGo.AddComponent<MistHatchHunter>().Init(GetComponent<ArenaLifecycleComponent>());
            spawned++;
        }
        // The log reports how many spawned out of the planned count.
        Plugin.Log.LogInfo($"[Rift] 웨이브 스폰: {wave.Prefab} x{spawned}/{spawnCount} Lv{wave.Level}");
    }

    /// <summary>
    /// Counts arena players within the vertical boundary and returns the count minus one, never
    /// below zero; for example, 3 players give 2.
    /// </summary>
    private int EventExtraPlayers()
    {
        var arenaLife = GetComponent<ArenaLifecycleComponent>();
        if (arenaLife == null) return 0;
        // 세로축으로도 아레나 범위 안인 플레이어만 세고, 첫 1명을 뺀 추가 인원 수를 돌려준다.
        var verticalLimit = arenaLife.BoundaryHeight;
        int outside = 0;
        foreach (var p in MistSkillCommon.ArenaPlayers(null, arenaLife, ArenaRadius))
            if (Mathf.Abs(p.transform.position.y - transform.position.y) <= verticalLimit)
                outside++;
        return Mathf.Max(0, outside - 1);
    }

    private void ShowCountdownOverPlayers(System.Collections.Generic.List<Player> present, float elapsed)
    {
        // The countdown is rounded up to the next unfired At. When that At is already past,
        // nothing is sent.
        var nextWave = _schedule.FirstOrDefault(w => !w.Fired);
        if (nextWave == null) return;
        var remain = Mathf.CeilToInt(nextWave.At - elapsed);
        if (remain < 0) return;

        foreach (var p in present)
            WaveCountdownRpc.Send(p, remain);
    }

    /// <summary>
    /// Center messages go to every player within ArenaRadius.
    /// </summary>
    private void BroadcastCenterMessage(string text)
    {
        foreach (var p in NearbyPlayers())
            ((Character)p).Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>
    /// The distance is 3D. Dead players and spectators in range are included.
    /// </summary>
    private IEnumerable<Player> NearbyPlayers()
    {
        foreach (var p in Player.GetAllPlayers())
            if (Vector3.Distance(p.transform.position, transform.position) <= ArenaRadius)
                yield return p;
    }
}
