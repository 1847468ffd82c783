namespace Rift.Boss.Skills
{
    // A healer picked the lantern up, its carrier dropped it, or it burnt out on the floor.
    internal enum LanternEventKind
    {
        Picked,
        Dropped,
        Expired
    }
}
