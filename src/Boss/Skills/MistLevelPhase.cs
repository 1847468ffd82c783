namespace Rift.Boss.Skills
{
    // The ascent state (MistAscentState.State) the roles skill reads: Idle = no ascent, arena floor.
    internal static class MistLevelPhase
    {
        internal const int Idle = MistAscentState.None;
    }
}
