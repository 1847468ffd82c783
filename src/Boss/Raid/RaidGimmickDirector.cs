/*
 * Runs a boss's raid gimmicks as a coroutine driven by HP thresholds. Trigger ratios and gimmick
 * ids come from the arena's CSV fields, and progress lives in one integer on the boss ZDO under
 * IdxKey. Run polls boss health, and when a threshold is crossed it calls RunOne. RunOne first
 * takes a slot, then picks the first runnable gimmick starting at that trigger's id, hooks boss
 * death to AbortGimmick, and runs the gimmick. Its finally block cleans up bodies, ground zones
 * and the slot. HasPending reports whether triggers remain, and DoneBosses caches bosses that have
 * none left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using UnityEngine;
using static Rift.Boss.Skills.SwampSkillCommon;

namespace Rift.Boss.Raid
{
    // ====================================================================
    // === 레이드 던전 기믹 감독자 (BossPhaseController 코루틴) ==========
    // --------------------------------------------------------------------
    // 보스 HP 가 아레나 트리거 비율 아래로 내려가면 기믹을 하나 실행한다.
    // 진행 상태는 보스 ZDO 의 IdxKey("Rift_GimmickIdx") 하나로 따른다.
    // ====================================================================
    internal static class RaidGimmickDirector
    {
        /// <summary>
        /// Holds the index of the next unfired trigger. RaidGimmickHold.ShouldHold reads the same
        /// key.
        /// </summary>
        internal const string IdxKey = "Rift_GimmickIdx";
        private const int MaxStartAttempts = 2;  // 시작에 실패해도 이 횟수면 트리거를 소비한다(무한 재시도 방지).

        /// <summary>
        /// Pending means at least one id exists and the stored index is still below the trigger
        /// count. The id and trigger lists are counted independently.
        /// </summary>
        internal static bool HasPending(Character boss, ZNetView nview)
        {
            var zdo = nview != null ? nview.GetZDO() : null;
            if (boss == null || zdo == null) return false;
            if (DoneBosses.Contains(zdo.m_uid)) return false;
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (arena == null) return false;

            var viewComponent = arena.GetComponent<ZNetView>();
            // A boss is cached as done only once the arena's own ZDO exists.
            bool arenaReady = viewComponent != null && viewComponent.GetZDO() != null;
            var ids = RaidGimmickConfig.ParseIds(arena.GimmickCsv);
            var triggers = RaidGimmickConfig.ParseRatios(arena.GimmickHpCsv);
            bool pending = ids.Count > 0 && zdo.GetInt(IdxKey, 0) < triggers.Count;
            if (!pending && arenaReady)
            {
                // The cache is reset wholesale rather than trimmed, so it never grows past 257
                // entries.
                if (DoneBosses.Count > 256) DoneBosses.Clear();
                DoneBosses.Add(zdo.m_uid);
            }
            return pending;
        }

        internal static IEnumerator Run(BossPhaseController owner, Character boss)
        {
            var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            var zdo = nview != null ? nview.GetZDO() : null;
            // Only the owner of the boss ZDO drives gimmicks, because it is the one writing
            // IdxKey.
            if (zdo == null || !nview.IsOwner()) yield break;
            var arena = MountainSkillCommon.FindArena(boss.transform.position);
            if (arena == null) yield break;

            var ids = RaidGimmickConfig.ParseIds(arena.GimmickCsv);
            var triggers = RaidGimmickConfig.ParseRatios(arena.GimmickHpCsv);
            // Both lists must be non-empty. If there are fewer ids than triggers, RunOne wraps the
            // ids with a modulo.
            if (ids.Count == 0 || triggers.Count == 0) yield break;
            var cfg = RaidGimmickConfig.Load();
            cfg.ApplyOverrides(arena.GimmickCfg);
            Plugin.Log.LogInfo($"[Rift] 레이드 기믹 감독자 시작: boss={boss.name} 기믹={string.Join(",", ids)} 트리거={string.Join(",", triggers)}");

            // 이벤트가 아니면 시도 전에 인덱스를 소비한다. 이벤트는 기믹이 실제로 시작될 때 소비하고,
            // 시작하지 못하면 잠시 뒤 재시도하다가 반복 실패 시 트리거를 소비한다.
            bool lateConsume = arena.IsEvent();
            int failIdx = -1; int fails = 0;
            while (true)
            {
                // These checks repeat every pass because ownership or the boss can change between
                // yields.
                if (boss == null || boss.IsDead() || nview == null || !nview.IsOwner()) yield break;
                int idx = zdo.GetInt(IdxKey, 0);
                if (idx >= triggers.Count) yield break;
                // With triggers [0.7, 0.4] and idx 0, a boss at 80% HP waits 0.5s and polls again,
                // while a boss at 65% HP fires gimmick 0.
                if (boss.GetHealthPercentage() > triggers[idx]) { yield return new WaitForSeconds(0.5f); continue; }
                // In non-event arenas the trigger is consumed before the attempt, so a gimmick
                // that fails to start is never retried.
                if (!lateConsume) zdo.Set(IdxKey, idx + 1);
                yield return RunOne(owner, boss, nview, arena, cfg, ids, idx, lateConsume);
                // In event arenas, an index left unchanged after RunOne, with the boss still alive
                // and owned, means the gimmick never started.
                if (lateConsume && zdo.GetInt(IdxKey, 0) == idx && boss != null && !boss.IsDead() && nview.IsOwner())
                {
                    // 시작 실패: 재시도하되, 반복 실패면 트리거를 통과(경고).
                    if (idx != failIdx) { failIdx = idx; fails = 0; }
                    // With MaxStartAttempts = 2, the first failure at an index waits 0.5s and
                    // retries. The second failure advances IdxKey. The counter resets whenever the
                    // failing index changes.
                    if (++fails >= MaxStartAttempts) { Plugin.Log.LogWarning($"[Rift] 레이드 기믹 {fails}회 시작 실패로 트리거 {idx + 1} 소비"); zdo.Set(IdxKey, idx + 1); }
                    else yield return new WaitForSeconds(0.5f);
                }
            }
        }

        private static RaidGimmickContext MakeContext(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena, RaidGimmickConfig cfg, string id)
        {
            return new RaidGimmickContext
            {
                Owner = owner,
                Boss = boss,
                Nview = nview,
                Arena = arena,
                Params = cfg.GimmickParams(id),
                Cfg = cfg,
                GimmickId = id,
                GimmickIndex = Array.IndexOf(RaidGimmickConfig.AllIds, id),
            };
        }

        // 슬롯을 잡은 뒤, 트리거 순서부터 인원 조건을 만족하는 첫 기믹을 골라 실행한다.
        private static IEnumerator RunOne(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena, RaidGimmickConfig cfg, List<string> ids, int startIdx, bool lateConsume)
        {
            var ctx = MakeContext(owner, boss, nview, arena, cfg, ids[startIdx % ids.Count]);
            // MidSlot can only be true in event arenas, because IsMidSlot reads hold flags only
            // there.
            ctx.MidSlot = lateConsume && RaidGimmickHold.IsMidSlot(arena, startIdx);
            var zdo = nview.GetZDO();
            var slot = new RaidGimmickCommon.RaidSlot();
            Action abort = null;
            bool started = false;
            bool completed = false;
            try
            {
                yield return RaidGimmickCommon.WaitForSlot(ctx, slot);
                // When ownership is lost during the wait in an event arena, the trigger stays
                // unconsumed.
                if (lateConsume && (!nview.IsValid() || !nview.IsOwner())) yield break;
                if (!slot.Got || boss == null || boss.IsDead())
                {
                    if (slot.UsesHazards && !slot.Got && boss != null && !boss.IsDead())
                        Plugin.Log.LogInfo($"[Rift] 레이드 기믹 락 획득 실패로 {ids[startIdx % ids.Count]} 건너뜀");
                    yield break;
                }

                // The player count is taken once, after the slot wait, and every candidate is
                // checked against it.
                int alive = RaidGimmickCommon.ArenaPlayers(boss, arena).Count;
                string id = null;
                Func<RaidGimmickContext, IEnumerator> run = null;
                // Starting at the trigger's own id and wrapping around, unregistered ids and ids
                // whose minimum player count is not met are skipped. The first remaining candidate
                // runs.
                for (int k = 0; k < ids.Count; k++)
                {
                    string cand = ids[(startIdx + k) % ids.Count];
                    Func<RaidGimmickContext, IEnumerator> candRun;
                    if (!Registry.TryGetValue(cand, out candRun))
                    {
                        Plugin.Log.LogWarning($"[Rift] 알 수 없는 레이드 기믹 id: {cand}");
                        continue;
                    }
                    int min = cfg.MinPlayersFor(cand);
                    if (alive < min)
                    {
                        Plugin.Log.LogInfo($"[Rift] 레이드 기믹 {cand} 건너뜀: 아레나 생존 인원 {alive} < 최소 {min}");
                        continue;
                    }
                    id = cand;
                    run = candRun;
                    if (k > 0)
                        Plugin.Log.LogInfo($"[Rift] 레이드 기믹 대체: {ids[startIdx % ids.Count]} 대신 {cand} 실행");
                    break;
                }
                if (id == null)
                {
                    Plugin.Log.LogInfo($"[Rift] 레이드 기믹 트리거 소비: 선택 목록 전체가 인원 조건 미달(생존 {alive}명)");
                    // Non-event arenas already consumed this trigger in Run.
                    if (lateConsume) zdo.Set(IdxKey, startIdx + 1);
                    yield break;
                }

                ctx = MakeContext(owner, boss, nview, arena, cfg, id);
                Plugin.Log.LogInfo($"[Rift] 레이드 기믹 시작: {id} (생존 {alive}명, 보스 HP {boss.GetHealthPercentage():P0})");
                // Extra monsters are spawned before the death hook is attached.
                if (cfg.ExtraMonsters.Enabled) ctx.Extras = RaidExtraMonsters.SpawnExtra(ctx);
                // The abort closure captures this final ctx, so death cleanup targets the chosen
                // gimmick's bodies and index.
                abort = () => AbortGimmick(ctx);
                boss.m_onDeath += abort;
                // Consuming the index here is what tells Run that an event gimmick actually
                // started.
                if (lateConsume) zdo.Set(IdxKey, startIdx + 1);
                started = true;
                yield return run(ctx);
                completed = true;
                // Extras are removed on success only. Otherwise the finally block decides their
                // fate.
                if (ctx.Success) RaidExtraMonsters.RemoveExtras(ctx.Extras);
            }
            finally
            {
                // The death hook is detached on every exit path of the iterator.
                if (abort != null && boss != null) boss.m_onDeath -= abort;
                // Bodies are destroyed only when the boss is still alive, the gimmick had started,
                // and either the run did not complete or the host is no longer valid. On boss
                // death, AbortGimmick handles TempBodies instead.
                if (started && boss != null && !boss.IsDead() && (!completed || !RaidGimmickUtil.HostAlive(ctx)))
                {
                    DestroyBodies(ctx.TempBodies);
                    DestroyBodies(ctx.Extras);
                }
                // Zones and the slot are released even when no gimmick started.
                RaidGimmickCommon.ClearZones(ctx);
                RaidGimmickCommon.EndSlot(ctx, slot);
            }
        }

        // ── 결과 수렴 ────────────────────────────────────────────────
        // 보스 사망 시 임시 몸체와 구역, 기믹별 클라 효과를 정리한다. 예외는 경고로 삼킨다.
        private static void AbortGimmick(RaidGimmickContext ctx)
        {
            // Any exception is logged as a warning instead of escaping the death callback.
            try
            {
                DestroyBodies(ctx.TempBodies);
                if (ctx.Nview != null && ctx.Nview.IsValid())
                {
                    RaidGimmickCommon.ClearZones(ctx);
                    int i = ctx.GimmickIndex;
                    // GimmickIndex is -1 for ids missing from AllIds, and in that case no client
                    // event is sent.
                    if (i >= 0 && i < AbortEvtType.Length)
                    {
                        Vector3 p = ctx.Boss != null ? ctx.Boss.transform.position : Vector3.zero;
                        // The gimmick at index 0 gets a zero position, while the others use the
                        // boss position.
                        RaidGimmickCommon.Evt(ctx.Nview, AbortEvtId[i], AbortEvtType[i], i == 0 ? Vector3.zero : p, AbortEvtF[i]);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Rift] 레이드 기믹 중단 정리 실패({ctx.GimmickId}): {e.Message}"); }
        }

        // 살아 있고 ZNetView 가 있는 임시 몸체를 네트워크에서 제거하고 목록을 비운다.
        private static void DestroyBodies(List<Character> bodies)
        {
            // The loop iterates over a copy and clears the original afterwards. Null, dead, or
            // view-less bodies are only dropped from the list.
            foreach (var c in new List<Character>(bodies))
            {
                if (c == null || c.IsDead()) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv != null) ArenaLifecycleComponent.DestroyNet(nv);
            }
            bodies.Clear();
        }

        /// <summary>
        /// This static set is shared by all bosses in the process and is keyed by ZDO id.
        /// </summary>
        private static readonly HashSet<ZDOID> DoneBosses = new HashSet<ZDOID>();

        // 기믹 id → 본체 코루틴.
        private static readonly Dictionary<string, Func<RaidGimmickContext, IEnumerator>> Registry = new Dictionary<string, Func<RaidGimmickContext, IEnumerator>>
        {
            ["meteor_sacrifice"] = MeteorSacrificeGimmick.Run,
            ["flame_brand"] = FlameBrandGimmick.Run,
            ["altar_purify"] = AltarPurifyGimmick.Run,
            ["crystal_break"] = CrystalBreakGimmick.Run,
        };

        // === 중단 → 클라이언트 해제 매핑 ===
        // 보스 사망 중단 시 기믹 인덱스별로 보내는 (id,type,f).
        // 배열 순서 = RaidGimmickConfig.AllIds 순서(0 meteor, 1 flame, 2 altar, 3 crystal).
        private static readonly int[] AbortEvtId =   new[] { 0, -1, -1, -1 };
        /// <summary>
        /// The three abort arrays are parallel and are indexed by GimmickIndex, so all of them must
        /// match AllIds in length and order.
        /// </summary>
        private static readonly int[] AbortEvtType = new[] { 19, 23, 33, 43 };
        private static readonly float[] AbortEvtF =  new[] { 1f, -1f, -1f, -1f };
    }
}
