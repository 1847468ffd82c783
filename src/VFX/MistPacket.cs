using Rift.Boss.Skills;

namespace Rift.VFX
{
    // Rift_MistEvt numbers the mist views switch on: the sweep disc stages (as MistSweepSkill sends
    // them: 50 charge, 54 rotate, 51 rise, 53 end) and the role announcement situations (event 61's id).
    internal static class MistPacket
    {
        internal const int MistSweepStart = 50, MistSweepRise = 51, MistSweepEnd = 53, MistSweepRotate = 54;

        internal const int SituationRoleChosen = MistRoleAnnounce.Chosen;
        internal const int SituationRoleBattleStart = MistRoleAnnounce.BattleStart;
        internal const int SituationRoleBattleClear = MistRoleAnnounce.BattleClear;
        internal const int SituationRoleBattleFail = MistRoleAnnounce.BattleFail;
        internal const int SituationRoleHealerWave = MistRoleAnnounce.HealerWave;
    }
}
