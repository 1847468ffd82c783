namespace Rift.Boss.Skills
{
    // A player inside a carried lantern's aura, with the heal factor for them (the carrier's own factor differs).
    internal sealed class LanternAuraTarget
    {
        internal long Id;
        internal float Factor;
        internal bool IsHolder;
    }
}
