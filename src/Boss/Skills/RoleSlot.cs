namespace Rift.Boss.Skills
{
    // One role circle of the roles ritual: its index in the config, role code, emblem name and
    // floor position (MistRoleLayout.Slots).
    internal sealed class RoleSlot
    {
        internal int Index;
        internal int Role;
        internal string Emblem;
        internal double X;
        internal double Z;
    }
}
