/*
 * Tracks a trap's place in its synced one-shot timeline: Begin sets the start time, and each
 * Advance call recomputes the state and calls OnEnter only when that state differs from the last
 * one.
 */
using UnityEngine;

namespace Rift.Dungeon.Traps
{
    /// <summary>Base for time-driven traps: advances the synced timeline and
    /// calls OnEnter on every state change.</summary>
    abstract class DungeonTrapBase : MonoBehaviour
    {
        /// <summary>
        /// Until Begin runs, the start lies after any current time, so StateAt reports Idle.
        /// </summary>
        long _startMs = long.MaxValue;
        internal TrapTimeline Timeline;
        internal bool Active = true;
        internal TrapState State { get; private set; }

        internal static long NowMs() => (long)(DungeonRoomController.ServerSeconds() * 1000.0);

        protected void Begin(long startMs) => _startMs = startMs;

        protected TrapPhase Advance(long nowMs)
        {
            var phase = DungeonTrapRules.StateAt(_startMs, nowMs, Timeline);
            if (phase.State != State)
            {
                State = phase.State;
                OnEnter(phase.State);
            }
            return phase;
        }

        protected abstract void OnEnter(TrapState state);
    }
}
