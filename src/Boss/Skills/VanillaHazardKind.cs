namespace Rift.Boss.Skills
{
    // The boss's own hazards the ashlands patch turns into percent hits: burning floor, flame breath, meteors.
    internal enum VanillaHazardKind
    {
        Floor,
        Breath,
        Meteor
    }
}
