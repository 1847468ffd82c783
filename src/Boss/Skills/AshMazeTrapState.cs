namespace Rift.Boss.Skills
{
    /// <summary>
    /// Every peer's copy of the maze trap set (BossPhaseController.MazeTraps): applied from the
    /// "T1"/"T2" string the server sends or saves, stopped by event 170, read by the trap view.
    /// </summary>
    internal sealed class AshMazeTrapState
    {
        internal AshMazeTraps.TrapSet Set { get; private set; }
        internal bool Stopped { get; private set; }
        internal bool StopImmediate { get; private set; }

        /// <summary>A set is held and has not been stopped.</summary>
        internal bool Active => Set != null && !Stopped;

        /// <summary>False (and nothing changes) when the string does not decode.</summary>
        internal bool Apply(string text)
        {
            AshMazeTraps.TrapSet s = text != null && text.StartsWith(AshFanTraps.Version, System.StringComparison.Ordinal)
                ? AshFanTraps.Decode(text)
                : AshMazeTraps.Decode(text);
            if (s == null) return false;
            Set = s;
            Stopped = false;
            StopImmediate = false;
            return true;
        }

        internal AshMazeTraps.OpState StateOf(AshMazeTraps.Trap t, long nowMs, out float progress)
            => AshMazeTraps.OpAt(Set, t, nowMs, out progress);

        /// <summary>The view fades out, or goes at once when immediate.</summary>
        internal void Stop(bool immediate)
        {
            if (Set == null) return;
            Stopped = true;
            StopImmediate = immediate;
        }

        internal void Clear()
        {
            Set = null;
            Stopped = false;
            StopImmediate = false;
        }
    }
}
