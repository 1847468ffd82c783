namespace Rift.Boss.Skills
{
    // Named piece kinds (AscentPiece.Kind) the ash summit looks for.
    internal enum AscentPieceKind
    {
        CenterLedge = 4
    }
}
