using UnityEngine;

namespace Rift.Dungeon.Traps
{
    /// <summary>Per-descent hit latch for a pit: fires once when landed in
    /// the pit, re-armed once grounded back above it.</summary>
    internal struct PitArm
    {
        bool _locked;
        internal bool Update(bool landed, bool grounded, float y, float floorY)
        {
            // 0.3 m below the floor is the cutoff. For example, with floorY 10, any y above 9.7
            // counts as out of the pit.
            if (y > floorY - 0.3f) // not in the pit: the debounce resets
            {
                // The latch clears only when the body is grounded out of the pit, not while
                // airborne above it.
                if (grounded) _locked = false;
                return false;
            }
            if (!landed || _locked) return false;
            _locked = true;
            return true; // one hit per descent, only while actually in the pit
        }
    }
}
