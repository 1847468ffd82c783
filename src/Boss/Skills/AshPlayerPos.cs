namespace Rift.Boss.Skills
{
    // A player's id and floor position (x, z), as the ashlands pure math reads them.
    internal struct AshPlayerPos
    {
        internal long Id;
        internal float X;
        internal float Z;

        internal AshPlayerPos(long id, float x, float z)
        {
            Id = id;
            X = x;
            Z = z;
        }
    }
}
