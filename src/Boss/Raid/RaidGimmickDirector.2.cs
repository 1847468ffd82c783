using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Raid;

/// <summary>
/// 레이드 보스 환경 기믹의 중앙 감독자입니다. 보스 소유자가 코루틴으로 실행하며, 보스 HP %를 폴링해
/// 아레나별 트리거(GimmickHpCsv)에 도달하면 아레나별 기믹 목록(GimmickCsv)에서 기믹을 골라 한 번에 하나씩 실행합니다.
/// 진행 인덱스는 보스 ZDO의 "Rift_GimmickIdx"에 저장되므로 보스가 재소유되면 새 소유자가 이어받습니다.
/// </summary>
internal static class RaidGimmickDirector
{
    internal const string IdxKey = "Rift_GimmickIdx";

    /// <summary>
    /// 보스의 아레나에 아직 발동하지 않은 기믹 트리거가 남아 있는지 판정합니다.
    /// 남은 트리거가 없고 아레나에 ZNetView가 있으면 그 보스를 완료로 기록해 이후 판정을 건너뜁니다.
    /// </summary>
    internal static bool HasPending(Character boss, ZNetView nview)
    {
        var zdo = nview != null ? nview.GetZDO() : null;
        if (boss == null || zdo == null) return false; // 판정 불가 시에는 기존 흐름 유지
        // Bosses recorded as done skip the arena lookup and CSV parsing on every later call.
        if (DoneBosses.Contains(zdo.m_uid)) return false;
        var arena = MountainSkillCommon.FindArena(boss.transform.position);
        if (arena == null) return false;
        // ZNetView 컴포넌트가 실제로 있는 아레나에서만 완료 기록을 남깁니다.
        var arenaNview = arena.GetComponent<ZNetView>();
        bool patchable = arenaNview != null && arenaNview.GetZDO() != null;
        var ids = RaidGimmickConfig.ParseIds(arena.GimmickCsv);
        var ratios = RaidGimmickConfig.ParseRatios(arena.GimmickHpCsv);
        // A boss is pending only while its saved index is below the number of HP triggers; the
        // length of the gimmick id list does not limit how many triggers fire.
        bool pending = ids.Count > 0 && zdo.GetInt(IdxKey, 0) < ratios.Count;
        if (!pending && patchable)
        {
            // Once more than 256 bosses are recorded the whole set is dropped rather than trimmed,
            // so a boss that was already done is simply evaluated again later.
            if (DoneBosses.Count > 256) DoneBosses.Clear(); // 집합 크기 제한
            DoneBosses.Add(zdo.m_uid);
        }
        return pending;
    }

    internal static IEnumerator Run(BossPhaseController owner, Character boss)
    {
        var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
        var zdo = nview != null ? nview.GetZDO() : null;
        // Only the owner of the boss ZDO advances the index, so just one client runs gimmicks for
        // a given boss.
        if (zdo == null || !nview.IsOwner()) yield break;

        var arena = MountainSkillCommon.FindArena(boss.transform.position);
        if (arena == null) yield break;
        var ids = RaidGimmickConfig.ParseIds(arena.GimmickCsv);
        var triggers = RaidGimmickConfig.ParseRatios(arena.GimmickHpCsv);
        if (ids.Count == 0 || triggers.Count == 0) yield break;

        var cfg = RaidGimmickConfig.Load();
        cfg.ApplyOverrides(arena.GimmickCfg); // 이 보스의 아레나에 저장된 튜닝 오버라이드 적용
        Plugin.Log.LogInfo($"[Rift] 레이드 기믹 감독자 시작: boss={boss.name} 기믹={string.Join(",", ids)} 트리거={string.Join(",", triggers)}");

        while (true)
        {
            if (boss == null || boss.IsDead() || nview == null || !nview.IsOwner()) yield break;
            int idx = zdo.GetInt(IdxKey, 0);
            if (idx >= triggers.Count) yield break; // 남은 트리거 없음
            // Trigger ratios are compared to the health fraction in order, and only the current
            // one is checked, so a single large hit that crosses several triggers fires them one
            // after another on later loop passes.
            if (boss.GetHealthPercentage() > triggers[idx]) { yield return new WaitForSeconds(0.5f); continue; }
            // The index is written before the gimmick runs, so a gimmick that fails, is aborted,
            // or moves to a new owner partway through is not fired a second time.
            zdo.Set(IdxKey, idx + 1); // 실행 전에 미리 기록(트리거당 1회만 발동)
            // Gimmicks run one at a time because the loop waits for RunOne to finish before it
            // reads the next trigger.
            yield return RunOne(owner, boss, nview, arena, cfg, ids, idx);
        }
    }

    // 기믹 인덱스별 중단 이벤트 표(ID/타입/값) — AbortGimmick에서 사용
    private static readonly int[] AbortEvtId = { 0, -1, -1, -1 };
    private static readonly int[] AbortEvtType = { 19, 23, 33, 43 };
    private static readonly float[] AbortEvtF = { 1.0f, -1f, -1f, -1f };

    // 기믹 중단: 기믹이 만든 살아 있는 임시 개체 정리 + 존 정리 + 중단 이벤트 전송
    private static void AbortGimmick(RaidGimmickContext ctx)
    {
        try
        {
            // The list is copied so that destroying bodies cannot change the collection while it
            // is being iterated.
            foreach (var z in new List<Character>(ctx.TempBodies))
            {
                if (z == null || z.IsDead()) continue;
                var znv = z.GetComponent<ZNetView>();
                if (znv != null) ArenaLifecycleComponent.DestroyNet(znv);
            }
            ctx.TempBodies.Clear();
            if (ctx.Nview != null && ctx.Nview.IsValid())
            {
                RaidGimmickCommon.ClearZones(ctx);
                var idx = ctx.GimmickIndex;
                // GimmickIndex is -1 when an id is not in AllIds, and those ids send no abort
                // event.
                if (idx >= 0 && idx < AbortEvtType.Length)
                {
                    var center = ctx.Boss != null ? ctx.Boss.transform.position : Vector3.zero;
                    // Index 0 sends event id 0 at the origin with value 1; the other indices send
                    // id -1 at the boss position.
                    RaidGimmickCommon.Evt(ctx.Nview, AbortEvtId[idx], AbortEvtType[idx], idx == 0 ? Vector3.zero : center, AbortEvtF[idx]);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] 레이드 기믹 중단 정리 실패({ctx.GimmickId}): {e.Message}");
        }
    }

    private static RaidGimmickContext MakeContext(BossPhaseController owner, Character boss, ZNetView nview,
        ArenaLifecycleComponent arena, RaidGimmickConfig cfg, string id) => new()
    {
        Owner = owner, Boss = boss, Nview = nview, Arena = arena,
        Params = cfg.GimmickParams(id),
        Cfg = cfg,
        GimmickId = id, GimmickIndex = Array.IndexOf(RaidGimmickConfig.AllIds, id),
    };

    private static IEnumerator RunOne(BossPhaseController owner, Character boss, ZNetView nview,
        ArenaLifecycleComponent arena, RaidGimmickConfig cfg, List<string> ids, int startIdx)
    {
        // The gimmick for a trigger is chosen by trigger index modulo the list length, so with 2
        // ids and 3 triggers the order is id0, id1, id0.
        var ctx = MakeContext(owner, boss, nview, arena, cfg, ids[startIdx % ids.Count]);
        var slot = new RaidGimmickCommon.RaidSlot();
        Action abort = null;
        try
        {
            // The slot is acquired before the player count is checked, so the finally block must
            // still release it even when no gimmick runs.
            yield return RaidGimmickCommon.WaitForSlot(ctx, slot);
            if (!slot.Got || boss == null || boss.IsDead())
            {
                if (slot.UsesHazards && !slot.Got && boss != null && !boss.IsDead())
                    Plugin.Log.LogInfo($"[Rift] 레이드 기믹 락 획득 실패로 {ids[startIdx % ids.Count]} 건너뜀");
                yield break;
            }

            // 선택 목록을 startIdx부터 돌며, 아레나 생존 인원이 최소 인원에 못 미치는 기믹은 건너뛰고
            // 다음 기믹으로 대체합니다. 전부 미달이면 이번 트리거는 소비됩니다.
            int alive = RaidGimmickCommon.ArenaPlayers(boss, arena).Count;
            string id = null;
            Func<RaidGimmickContext, IEnumerator> run = null;
            for (int k = 0; k < ids.Count; k++)
            {
                var cand = ids[(startIdx + k) % ids.Count];
                if (!Registry.TryGetValue(cand, out var candRun)) { Plugin.Log.LogWarning($"[Rift] 알 수 없는 레이드 기믹 id: {cand}"); continue; }
                int min = cfg.MinPlayersFor(cand);
                if (alive < min) { Plugin.Log.LogInfo($"[Rift] 레이드 기믹 {cand} 건너뜀: 아레나 생존 인원 {alive} < 최소 {min}"); continue; }
                id = cand; run = candRun;
                if (k > 0) Plugin.Log.LogInfo($"[Rift] 레이드 기믹 대체: {ids[startIdx % ids.Count]} 대신 {cand} 실행");
                break;
            }
            if (id == null)
            {
                Plugin.Log.LogInfo($"[Rift] 레이드 기믹 트리거 소비: 선택 목록 전체가 인원 조건 미달(생존 {alive}명)");
                yield break;
            }

            // The context is rebuilt here because the chosen id can differ from the one used to
            // wait for the slot, and the parameters and index follow the id.
            ctx = MakeContext(owner, boss, nview, arena, cfg, id);
            Plugin.Log.LogInfo($"[Rift] 레이드 기믹 시작: {id} (생존 {alive}명, 보스 HP {boss.GetHealthPercentage():P0})");
            // 보강 몬스터 소환(설정으로 켜진 경우)
            if (cfg.ExtraMonsters.Enabled) ctx.Extras = RaidExtraMonsters.SpawnExtra(ctx);
            // 보스 사망 = 기믹 중단 경로
            abort = () => AbortGimmick(ctx);
            // The abort handler is added only after a gimmick is chosen, and finally removes it,
            // so a later death cannot abort a gimmick that has already ended.
            boss.m_onDeath += abort;

            yield return run(ctx);

            // 성공 시 보강 몬스터 정리 — 실패 시에는 남겨 둠
            if (ctx.Success) RaidExtraMonsters.RemoveExtras(ctx.Extras);
        }
        // 어떤 경로로 끝나도 존 정리와 슬롯 해제를 수행합니다.
        finally
        {
            // ClearZones and EndSlot run on every exit path, including when the coroutine is
            // stopped early, so zones and the slot are not left held.
            if (abort != null && boss != null) boss.m_onDeath -= abort;
            RaidGimmickCommon.ClearZones(ctx); // 존 정리
            // 슬롯 해제
            RaidGimmickCommon.EndSlot(ctx, slot);
        }
    }

    private static readonly HashSet<ZDOID> DoneBosses = new();
    // 기믹 id → 실행 코루틴
    private static readonly Dictionary<string, Func<RaidGimmickContext, IEnumerator>> Registry = new()
    {
        ["meteor_sacrifice"] = MeteorSacrificeGimmick.Run,
        ["flame_brand"] = FlameBrandGimmick.Run,
        ["altar_purify"] = AltarPurifyGimmick.Run,
        ["crystal_break"] = CrystalBreakGimmick.Run,
    };
}
