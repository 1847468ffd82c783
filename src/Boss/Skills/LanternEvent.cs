namespace Rift.Boss.Skills
{
    // What happened to a lantern in one MistLanternState.Tick.
    internal sealed class LanternEvent
    {
        internal LanternEventKind Kind;
        internal Lantern L;
    }
}
