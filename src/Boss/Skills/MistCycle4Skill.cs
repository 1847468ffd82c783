/*
 * Runs the boss's fourth mist phase as a fixed sequence before falling into the shared cycle loop.
 * It resumes the ascent and collapses it if it is active, optionally places an egg field, then
 * runs a role ritual when roles are enabled. A starting mix of minions is then summoned, sized by
 * player count and buffed for role 1. A role battle runs for roles 1, 2 and 4 before
 * MistCycle3Skill.RunLoop repeats patterns as phase 4. The finally block releases the bonus window
 * and demo gate, clears eggs, the field and progress display, and sends a role-end event.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;
using Rift.VFX;

namespace Rift.Boss.Skills
{
    internal static class MistCycle4Skill
    {
        internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
        {
            float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 80.0);
            double stopAtHp = RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
            if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            // Begin comes after the CanRun check and before the try, so a boss that cannot act
            // exits without opening a window that the finally would have to release.
            InvulnBonusWindow.Begin(owner, boss, 4, owner.PhaseHp("mist_cycle_4"), stopAtHp, p);

            bool eggFieldOn = MistEggFieldSkill.Enabled(p);
            ZNetView nview = boss.GetComponent<ZNetView>();
            try
            {
                MistAscentSkill.Resume(owner, boss, owner.PhaseParams("mist_ascent"), arenaCheckRadius);
                // After Resume, any non-idle ascent is collapsed before the phase's own patterns
                // start.
                if (owner.Ascent.State != AscentState.Idle)
                {
                    yield return MistCollapseSkill.Run(owner, boss, arenaCheckRadius, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                }

                // Leftover eggs are cleared only when no egg field has been placed, so a placed
                // field's eggs survive.
                if (!MistEggFieldSkill.Placed) BroodSacSkill.ClearLeftoverEggs(boss);

                if (eggFieldOn)
                {
                    yield return MistEggFieldSkill.Run(owner, boss, p, arenaCheckRadius, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                }

                // 역할 의식
                bool rolesOn = MistRolesSkill.Enabled(owner);
                Plugin.Log.LogInfo("[Rift] 안개 4페이즈 역할 의식: " + (rolesOn ? "시작" : "건너뜀(mist_roles 항목 없음 또는 rolesEnabled false)"));
                if (rolesOn)
                {
                    yield return MistRolesSkill.Run(owner, boss, stopAtHp, arenaCheckRadius);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                }

                // The egg field's weaken effect lasts only through the ritual and is removed
                // before the role-based summons.
                if (eggFieldOn) MistEggFieldSkill.ClearWeaken(boss);
                int chosenRole = MistRoleVote.Chosen(owner.Roles);
                if (MistRoleLogic.IsMarkRole(chosenRole)) MistRoleAnnounce.Send(boss, MistRoleAnnounce.Chosen, chosenRole);
                int startPlayers = ArenaPlayerCount.Get(boss, MountainSkillCommon.FindArena(boss.transform.position), arenaCheckRadius);
                int startSeekers, startGjalls, startBrutes;
                // Counts for seekers, gjalls and brutes come from the player count at this moment,
                // not at phase start.
                MistRoleStartTable.Counts(startPlayers, out startSeekers, out startGjalls, out startBrutes);
                Plugin.Log.LogInfo($"[Rift] 4페이즈 시작 소환: 인원 {startPlayers}명, 추적자 {startSeekers}, 걀 {startGjalls}, 병사 {startBrutes}");
                MistMilestoneSummon.SummonMix(boss, p, arenaCheckRadius, $"4페이즈 역할 확정(역할 {chosenRole})", new List<MistMilestoneSummon.MixEntry>
                {
                    new MistMilestoneSummon.MixEntry("Seeker", startSeekers, 0f),
                    new MistMilestoneSummon.MixEntry("SeekerBrute", startBrutes, 0f),
                    new MistMilestoneSummon.MixEntry("Gjall", startGjalls, 15f),
                }, chosenRole == 1 ? (float)RiftJson.GetNum(p, "tankMinionAtkMult", 1.5) : 1f);
                owner.StartCoroutine(MistMilestoneSummon.Watch(boss, p, arenaCheckRadius, stopAtHp, new double[] { 0.10 },
                    "4페이즈 마지막 전"));

                // Only roles 1, 2 and 4 get a dedicated battle; any other chosen role goes
                // straight to the loop.
                if (chosenRole == 1 || chosenRole == 2 || chosenRole == 4)
                {
                    yield return MistRoleBattleSkill.Run(owner, boss, chosenRole, p, arenaCheckRadius, stopAtHp);
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                }

                yield return MistCycle3Skill.RunLoop(owner, boss, p, "rift_taunt_phase4", 0.4, 4,
                    () => MistDemoGate.End(boss, 0f));
            }
            finally
            {
                InvulnBonusWindow.Release(boss, 4, stopAtHp);
                MistDemoGate.Release(boss);
                BroodSacSkill.ClearLeftoverEggs(boss);
                if (eggFieldOn)
                {
                    MistEggFieldSkill.ClearField(boss);
                    MistEggFieldSkill.ClearWeaken(boss);
                }
                MistCycleProgress.Clear(owner, boss);
                // The end event and ZDO clearing run only when roles are enabled; the center falls
                // back from the ascent center to the boss position, then to the origin.
                if (MistRolesSkill.Enabled(owner) && nview != null)
                {
                    Vector3 center = owner.Ascent.Center != Vector3.zero
                        ? owner.Ascent.Center
                        : (boss != null ? boss.transform.position : Vector3.zero);
                    MistSkillCommon.Evt(nview, 0, 129, center, 0f);
                    // Role data on the ZDO is cleared only when the boss is gone or dead.
                    if (boss == null || boss.IsDead()) MistRolesSkill.ClearZdo(nview);
                }
            }
        }
    }
}
