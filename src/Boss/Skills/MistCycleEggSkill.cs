/*
 * Starts one brood-sac egg wave at the end of each phase-4 cycle by building a parameter set for
 * the shared BroodSacSkill.RunOnce and running it as a separate coroutine on the owner.
 */
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class MistCycleEggSkill
    {
        // 4페이즈 사이클 끝의 알주머니 — BroodSacSkill.RunOnce 공용, 이전 알이 남아 있으면 건너뜀
        internal static void Launch(BossPhaseController owner, Character boss, System.Collections.Generic.Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp)
        {
            // A missing owner is rejected here because the wave must be started on it as a
            // coroutine.
            if (owner == null || !MistSkillCommon.CanRun(boss, stopAtHp)) return;
            if (!RiftJson.GetBool(p, "cycleEggEnabled", true)) return;
            // Only one wave at a time: if any egg from the previous wave is still alive, this
            // cycle's wave is skipped.
            if (BroodSacSkill.AnyLiveEggs) { Plugin.Log.LogInfo("[Rift] 4페이즈 사이클 알주머니 건너뜀: 이전 알이 아직 남아 있음"); return; }
            // Counts are stored as doubles, and every egg hatches into a SeekerBrute at the
            // configured monster level, default 3.
            System.Collections.Generic.Dictionary<string, object> ep = new System.Collections.Generic.Dictionary<string, object>
            {
                ["eggCount"] = (double)RiftJson.GetInt(p, "cycleEggCountPerPlayer", 4),
                ["eggMax"] = (double)RiftJson.GetInt(p, "cycleEggMax", 24),
                ["countdownSeconds"] = RiftJson.GetNum(p, "cycleEggSeconds", 30.0),
                ["monsterLevel"] = (double)RiftJson.GetInt(p, "cycleEggMonsterLevel", 3),
                ["hatchPrefab"] = "SeekerBrute",
            };
            owner.StartCoroutine(BroodSacSkill.RunOnce(owner, boss, ep, arenaCheckRadius, stopAtHp));
        }
    }
}
