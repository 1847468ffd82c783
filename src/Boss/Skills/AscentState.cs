namespace Rift.Boss.Skills
{
    // The MistAscentState.State values the mist skills read, by their own names.
    internal static class AscentState
    {
        internal const int Idle = MistAscentState.None;
        // The climb, the only stretch where the boss is in the air.
        internal const int Flying = MistAscentState.Climbing;
        // The boss is up on its platform.
        internal const int Perched = MistAscentState.Upper;
        internal const int Collapsed = MistAscentState.Collapsing;
    }
}
