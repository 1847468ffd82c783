namespace Rift.Boss.Skills
{
    // Rift_AshEvt codes the ash cycles send when a round ends: the deck round's effects clear
    // (AshVFX ClearP2), the second ascent's sky and countdown clear (AshVFX ClearP3).
    internal static class AshEventCode
    {
        internal const int GateOpen = 78;
        internal const int BarrierOff = AshAscend2Skill.EvClear;
    }
}
