using System;
using System.Collections.Generic;
using System.Globalization;
using Rift.Config;
using Rift.Integration;
using UnityEngine;

namespace Rift.Altar
{
    // 보상 설정을 키운 경우 미리 받은 사람도 변경된 보상을 반영받도록 "지급 당시 값"과 현재 설정의 차이를
    // 채운다(감소는 회수하지 않음).
    internal static class RewardSettlement
    {
        // 스킬포인트 차액 지급 완료 캐시(세션 한정).
        private static readonly Dictionary<string, int> Settled = new Dictionary<string, int>();
        private static readonly HashSet<string> ReduceWarned = new HashSet<string>();

        internal static void Settle(ProgressStore.CharData me)
        {
            Player local = Player.m_localPlayer;
            // 로컬 캐릭터 레코드만 스킬포인트를 정산한다.
            if (me == null || local == null || Plugin.Tiers == null || me.Id != local.GetPlayerID()) return;
            if (!SkillTreeBridge.IsInstalled) return;
            try
            {
                foreach (KeyValuePair<string, ProgressStore.TierRec> kv in me.Tiers)
                {
                    TierConfig tier = Plugin.Tiers.Find(t => t.TierId == kv.Key);
                    if (tier == null || tier.ClearReward == null) continue;

                    SettleOne(local, tier.TierId, "solo", tier.TierId, kv.Value.SoloGranted, tier.ClearReward.SoloSkillPoints);
                    // Duo rewards are claimed under the tier id plus "_duosp", while solo rewards
                    // use the bare tier id.
                    SettleOne(local, tier.TierId, "duo", tier.TierId + "_duosp", kv.Value.DuoGranted, tier.ClearReward.DuoSkillPoints);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 스킬포인트 차액 정산 실패(무시): " + e.Message);
            }
        }

        private static void SettleOne(Player local, string tierId, string mode, string rewardId,
                                      int recorded, int configured)
        {
            // A negative recorded value means the granted amount is unknown.
            if (recorded < 0) return;    // 판단 불가면 건드리지 않는다.

            string cacheKey = local.GetPlayerID().ToString(CultureInfo.InvariantCulture) + "|" + tierId + "|" + mode;
            // A value settled earlier in this session replaces the stored record. For example,
            // with recorded 3 and configured 5, the first call pays +2 and caches 5, and later
            // calls get a diff of 0 and pay nothing again.
            if (Settled.TryGetValue(cacheKey, out int prior)) recorded = prior;
            // A negative configured value counts as 0.
            int granted = Math.Max(0, configured);
            int diff = granted - recorded;
            if (diff == 0) return;

            // 차액 정산도 보상 수령 여부를 확인한 뒤에만 한다.
            if (!SkillTreeBridge.TryHasClaimed(local, rewardId).GetValueOrDefault()) return;   // 미수령 - 다음번 갱신에서 재시도
            if (diff > 0)
            {
                // If adding points fails, nothing is cached, so the same diff is tried again on
                // the next call.
                if (!SkillTreeBridge.TryAddPermanentPoints(local, diff)) return;
                Settled[cacheKey] = granted;
                // 같은 세션에 진행 창을 다시 열면 갱신된 값이 보이도록 미러를 새 값으로 맞춘다.
                ProgressStore.ReportGranted(tierId, mode, granted);
                Plugin.Log.LogInfo($"[Rift] 스킬포인트 차액 지급: 티어={tierId} 모드={mode} 기존 {recorded} -> 컨피그 {granted} (+{diff})");
            }
            else if (ReduceWarned.Add(cacheKey)) // 키별 1회 경고
            {
                Plugin.Log.LogWarning($"[Rift] 스킬포인트 보상이 줄었지만 회수하지 않음(CST 측 감소 API 필요): 티어={tierId} 모드={mode} 지급 {recorded} -> 컨피그 {granted}");
            }
        }
    }
}
