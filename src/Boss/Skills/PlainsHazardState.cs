using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills;

// 야글루스 단계 스킬이 함께 읽는 공용 위험 상태: 화염 장판, 광폭 용암, 안전 원, 단계 스킬 잠금.
internal class PlainsHazardState
{
    // 안전 원은 지면 기준이므로 원 중심 높이에서 ±3m 안에 있을 때만 안쪽으로 본다.
    private const float SafeCircleHeightRange = 3f;
    // 피해 판정에 쓰는 용암 배치.
    private VolcanoFieldLayout _lava;
    private float _lavaUntil;

    internal const string VolcanoFieldId = "volcano_field";
    internal const string ChainsId = "chains_apocalypse";

    // 화염 페어 / 광폭 용암 양쪽이 끝났는지 표시한다(PairDone).
    private bool _flameDone;
    private bool _novaDone;

    internal float BusyUntil { get; set; }

    // 진행 중인 기믹이 건 지면 잡몹 소환 정지.
    internal bool GroundMinionsHalted { get; set; }

    internal bool VolcanoHalted { get; set; }

    internal bool Phase1Active { get; set; }

    internal bool FlamePlateActive { get; set; }

    internal int FlamePlateCount { get; set; }

    // 화산 장판을 제외한 단계 스킬이 진행 중인지.
    internal bool PhaseSkillActive => ActivePhaseSkill.Length > 0
                                      && ActivePhaseSkill != VolcanoFieldId;

    /// <summary>
    /// Separate from the lock: this tracks which skills are alive so AcquirePhase can alternate
    /// them.
    /// </summary>
    internal void SetPhaseSkillRunning(string id, bool running)
    {
        if (running) _runningPhaseSkills.Add(id);
        else _runningPhaseSkills.Remove(id);
    }

    /// <summary>
    /// A single lock where "" means free. The same id cannot take it twice.
    /// </summary>
    internal bool TryBeginPhase(string id)
    {
        if (ActivePhaseSkill.Length > 0) return false;
        ActivePhaseSkill = id;
        return true;
    }

    internal void EndPhase(string id)
    {
        // Only the holder releases the lock. EndPhase for any other id is ignored.
        if (ActivePhaseSkill != id) return;
        ActivePhaseSkill = "";
        LastPhaseSkill = id;
        if (id != VolcanoFieldId)
            NovaSuppressUntil = Time.time + (float)(Plugin.Global?.Boss?.NoNovaAfterPhaseSeconds ?? 12);
    }

    internal float NovaSuppressUntil { get; private set; }

    // 페어 종료 뒤 쉬는 틈이 끝나는 시각. 이 동안 노바도 억제된다.
    internal float LullUntil { get; private set; }

    // 틈이 열릴 때마다 1씩 오르는 번호.
    internal int WindowSerial { get; private set; }

    // 화염 페어와 광폭 용암이 모두 끝나면 틈을 연다.
    internal bool PairDone(bool flame, float windowSeconds)
    {
        // Windows are off, and this call records no done flag.
        if (windowSeconds <= 0f) return false;
        if (flame) _flameDone = true; else _novaDone = true;
        if (!_flameDone || !_novaDone) return false;
        // Both flags are cleared, so the next window again needs both sides. Repeating one side
        // adds nothing.
        _flameDone = false;
        _novaDone = false;
        WindowSerial++;
        StartLull(windowSeconds);
        return true;
    }

    // 페어와 무관하게 틈을 바로 연다.
    internal void OpenWindow(float seconds)
    {
        if (seconds <= 0f) return;
        WindowSerial++;
        StartLull(seconds);
    }

    internal void StartLull(float seconds)
    {
        if (seconds <= 0f) return; // 끔(설정 0 또는 음수): 틈 없음.
        // Max keeps a shorter request from cutting an open lull, and nova stays suppressed at
        // least until the lull ends.
        LullUntil = Mathf.Max(LullUntil, Time.time + seconds);
        NovaSuppressUntil = Mathf.Max(NovaSuppressUntil, LullUntil);
    }

    internal bool NovaSuppressed => PhaseSkillActive || Time.time < NovaSuppressUntil;

    // 단계 스킬 잠금을 기다린다: 틈이 끝나길 기다리고, 상대 스킬과 번갈아 돌도록 양보한 뒤
    // lockWait 동안 잠금을 시도한다.
    internal IEnumerator AcquirePhase(Character boss, string id, string alternateWith,
        float lockWait, float turnWait, PhaseTicket ticket)
    {
        ticket.Got = false;
        // raid_gimmick ignores the lull.
        while (id != "raid_gimmick" && UnityEngine.Time.time < LullUntil)
        {
            if (boss == null || boss.IsDead()) yield break;
            yield return new WaitForSeconds(0.25f);
        }
        // Yields only while the partner skill runs, this id went last, and the partner does not
        // hold the lock, and never longer than turnWait.
        if (!string.IsNullOrEmpty(alternateWith))
            for (var waited = 0f;
                 waited < turnWait
                 && _runningPhaseSkills.Contains(alternateWith)
                 && LastPhaseSkill == id
                 && ActivePhaseSkill != alternateWith;
                 waited += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                if (boss == null || boss.IsDead()) yield break;
            }
        // Tries the lock at least once even when lockWait is 0 or less. ticket.Got stays false on
        // timeout or death.
        for (var waited = 0f; ; waited += 0.25f)
        {
            if (boss == null || boss.IsDead()) yield break;
            if (TryBeginPhase(id)) { ticket.Got = true; yield break; }
            if (waited >= lockWait) yield break;
            yield return new WaitForSeconds(0.25f);
        }
    }
    internal bool LavaActive => _lava != null && Time.time < _lavaUntil;
    internal bool HasFires => _fires.Count > 0;

    internal void AddFire(Vector3 pos, float radius, float until) =>
        _fires.Add(new Fire { Pos = pos, Radius = radius, Until = until });

    internal void RemoveExpired(float now) => _fires.RemoveAll(f => f.Until <= now);

    internal void AddSafeCircle(Vector3 pos, float radius, float until)
    {
        // Expired circles are pruned on add so the list does not keep growing.
        _safeCircles.RemoveAll(c => c.Until <= Time.time);
        _safeCircles.Add(new SafeCircle { Pos = pos, Radius = radius, Until = until });
    }

    internal bool InSafeCircle(Vector3 pos, float now)
    {
        foreach (var circle in _safeCircles)
            if (circle.Until > now && Mathf.Abs(pos.y - circle.Pos.y) <= SafeCircleHeightRange &&
                SwampSkillCommon.Horizontal(pos, circle.Pos) <= circle.Radius) return true;
        return false;
    }

    internal void SetLava(VolcanoFieldLayout layout, float until) { _lava = layout; _lavaUntil = until; }

    internal void ClearLava() { _lava = null; _lavaUntil = 0f; }

    // 인원 변동 재시작 직전에 부른다: 옛 배치의 위험 지형이 새 보스 옆에 남지 않도록 모두 지운다.
    internal void ResetForPass()
    {
        _runningPhaseSkills.Clear();
        ActivePhaseSkill = "";
        LullUntil = 0f;
        _flameDone = false;
        _novaDone = false;
        _fires.Clear();
        _safeCircles.Clear();
        ClearLava();
        GroundMinionsHalted = false;
        VolcanoHalted = false;
    }

    /// <summary>
    /// Per-player rate limit. The time is recorded only when a burn is allowed: with interval 1,
    /// burns at 10 and 11 pass and a burn at 10.5 fails.
    /// </summary>
    internal bool CanBurn(long playerId, float now, float interval)
    {
        if (_lastBurn.TryGetValue(playerId, out var last) && now - last < interval) return false;
        _lastBurn[playerId] = now;
        return true;
    }

    internal bool IsHazard(Vector3 pos)
    {
        // && binds first, so the lava layout is read only while lava is active, and fire is
        // checked either way.
        return LavaActive && _lava.IsLavaErupted(pos, Time.time) || InFire(pos);
    }

    internal bool InFire(Vector3 pos)
    {
        var now = Time.time;
        foreach (var fire in _fires)
            if (fire.Until > now && SwampSkillCommon.Horizontal(pos, fire.Pos) <= fire.Radius) return true;
        return false;
    }

    private readonly List<Fire> _fires = new();
    private readonly List<SafeCircle> _safeCircles = new();
    private readonly Dictionary<long, float> _lastBurn = new();
    private readonly HashSet<string> _runningPhaseSkills = new();

    internal string ActivePhaseSkill { get; private set; } = "";

    // 마지막으로 끝난 단계 스킬. 번갈아 돌리기에 쓴다.
    internal string LastPhaseSkill { get; private set; } = "";

    internal sealed class PhaseTicket { internal bool Got; }

    private struct Fire { internal Vector3 Pos; internal float Radius; internal float Until; }
    private struct SafeCircle { internal Vector3 Pos; internal float Radius; internal float Until; }
}
