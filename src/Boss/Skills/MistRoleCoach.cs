/*
 * Maps skill codes to a role and a text key, and sends a coaching event from the boss only in a
 * solo setup. Solo means one arena player and exactly one role entry equal to 7. RoleSlotCfg holds
 * a role slot's name, emblem, angle and radius, and derives its role code from the name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills {
internal static class MistRoleCoach {
    internal const int Rpc = 138;
    internal const int SkillJudge = 1;
    internal const int SkillScream = 2;
    internal const int SkillSweep = 3;
    internal const int SkillPincer = 4;
    internal const int SkillRings = 5;
    internal const int SkillToxic = 6;
    internal const int SkillCrown = 7;
    internal const int SkillMin = 1;
    internal const int SkillMax = 7;

    // 솔로 판정: 아레나 플레이어가 정확히 1명이고 모든 역할(7)을 가진 플레이어가 1명.
    internal static bool IsSolo(BossPhaseController owner, int arenaPlayerCount) =>
        owner != null && IsSoloMap(owner.Roles.Roles.Values, arenaPlayerCount);

    /// <summary>
    /// Returns without sending unless the boss exists, the setup is solo, the code is known and the
    /// ZNetView is valid. Evt receives Rpc as the event code, skillCode as the id and the role as
    /// the value.
    /// </summary>
    internal static void Announce(BossPhaseController owner, Character boss, int skillCode, int arenaPlayerCount) {
        if (boss == null || !IsSolo(owner, arenaPlayerCount)) return;
        if (!Lookup(skillCode, out int role, out string textKey)) return;
        ZNetView self = boss.GetComponent<ZNetView>();
        if (self == null || !self.IsValid()) return;
        MistSkillCommon.Evt(self, skillCode, Rpc, boss.transform.position, role);
    }

    /// <summary>
    /// Codes 1 to 7 each map to one role and key. Any other code returns false with role 0 and a
    /// null key.
    /// </summary>
    internal static bool Lookup(int skillCode, out int role, out string textKey) {
        switch (skillCode) {
            case SkillJudge: role = MistRoleVote.Healer; textKey = "rift_solo_coach_judge"; return true;
            case SkillScream: role = MistRoleVote.Dealer; textKey = "rift_solo_coach_scream"; return true;
            case SkillSweep: role = MistRoleVote.Dealer; textKey = "rift_solo_coach_sweep"; return true;
            case SkillPincer: role = MistRoleVote.Tank; textKey = "rift_solo_coach_pincer"; return true;
            case SkillRings: role = MistRoleVote.Tank; textKey = "rift_solo_coach_rings"; return true;
            case SkillToxic: role = MistRoleVote.Healer; textKey = "rift_solo_coach_toxic"; return true;
            case SkillCrown: role = MistRoleVote.Dealer; textKey = "rift_solo_coach_crown"; return true;
            default: role = 0; textKey = null; return false;
        }
    }

    /// <summary>
    /// For example, roles {7, 3} with 1 player gives true, {7, 7} gives false, and any player count
    /// other than 1 gives false.
    /// </summary>
    internal static bool IsSoloMap(IEnumerable<int> roleValues, int arenaPlayerCount) {
        if (arenaPlayerCount != 1 || roleValues == null) return false;
        int crowns = 0;
        foreach (int value in roleValues) if (value == 7) crowns++;
        return crowns == 1;
    }
}

internal sealed class RoleSlotCfg {
    internal int Role;
    internal string RoleName;
    internal string Emblem;
    internal double AngleDeg;
    internal double Radius;
    internal RoleSlotCfg(string roleName, string emblem, double angleDeg, double radius) {
        RoleName = roleName;
        Emblem = emblem;
        AngleDeg = angleDeg;
        Radius = radius;
        // The role code is derived from roleName at construction, so it matches RoleName unless
        // either field is changed later.
        Role = MistRoleLayout.RoleCode(roleName);
    }
}
}
