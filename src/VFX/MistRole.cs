namespace Rift.VFX
{
    // Role codes of the role zones (MistRoleLogic numbers) by the names the zone driver uses.
    internal static class MistRole
    {
        internal const int Dealer = MistRoleLogic.Dps;
    }
}
