namespace Rift.Boss.Skills
{
    // The ascent state (MistAscentState.State) the verdict reads: Idle = no ascent, arena floor.
    internal static class MistPhaseState
    {
        internal const int Idle = MistAscentState.None;
    }
}
