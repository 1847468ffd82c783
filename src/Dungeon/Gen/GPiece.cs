namespace Rift.Dungeon.Gen
{
    /// <summary>A piece of the layout: a room or a corridor.</summary>
    internal sealed class GPiece
    {
        internal IRect R;             // tx footprint
        internal PieceKind Kind;
        internal GenRoom Room;
        /// <summary>
        /// From and To reference pieces directly, unlike GenCorridor, which names its ends by
        /// string id.
        /// </summary>
        internal GPiece From, To;     // corridor endpoints
        internal int Width;           // corridor clear width
        internal CorrKind CK;
        internal int Gap;
        internal bool Branch;
        internal GPiece Owner;        // the room a side piece attaches to
    }
}
