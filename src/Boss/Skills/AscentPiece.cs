namespace Rift.Boss.Skills
{
    /// <summary>
    /// One piece of an ascent layout (a step, the boss platform, the ledge, a bridge, the maze parts,
    /// the lift), centred at (X, Z) on the arena floor with its Top above the ascent base. Kept in
    /// MistAscentState.Pieces and sent as "kind:x:z:radius:top:yaw:variant:spawnMs".
    /// </summary>
    internal sealed class AscentPiece
    {
        // Kind names the piece views use: the stair tiles (Step) and the spiral steps (Normal), the
        // ledge ring that turns with its yaw (Spin), a bridge, the maze walls, the hollow deck
        // over the maze and the lift.
        internal const int Step = 0, Normal = 1, Spin = 4, Bridge = 6, Maze = 7, Hollow = 10, Ash = 11;

        internal int Kind;
        internal float X;
        internal float Z;
        internal float Radius;
        internal float Top;
        internal float Yaw;
        internal int Variant;
        internal long SpawnMs;
        internal bool Removed;
    }
}
