namespace Rift.Boss.Skills
{
    // One "hash:role[:zone]" entry of a saved role state (MistRoleState.TryParse); Zone -1 = none.
    internal sealed class RoleParsedEntry
    {
        internal int Hash;
        internal int Role;
        internal int Zone;
    }
}
