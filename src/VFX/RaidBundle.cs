/*
 * Names the effect prefabs and routes Preload and Get to one shared bundle loader.
 */
using UnityEngine;

namespace Rift.VFX {
// 전투·이벤트 VFX 프리팹 이름과 번들 로더.
internal static class RaidBundle {
    // 메테오 낙하 연출
    internal const string MeteorSummon   = "Yagluth_Meteor_Summon";
    internal const string MeteorCore     = "Yagluth_Meteor_Core";
    internal const string MeteorTrail    = "Yagluth_Meteor_Trail";
    internal const string MeteorImpact   = "Yagluth_Meteor_Impact";
    internal const string MeteorShockwave = "Yagluth_Meteor_Shockwave";
    // 저주/방어막 하늘 원
    internal const string CurseSkyCircle  = "Raid_CurseSkyCircle";
    internal const string ShieldSkyCircle = "Raid_ShieldSkyCircle";
    // 방패 / 치유 충격
    internal const string ShieldImpact = "Raid_ShieldImpact";
    internal const string LightHeal    = "Raid_LightHeal";
    // 불장판(기믹2)
    internal const string BrandMark  = "Raid_BrandMark";
    internal const string BrandBlast = "Raid_BrandBlast";
    // 불기둥(기믹3)
    internal const string AltarFlame = "Raid_AltarFlame";
    internal const string AltarBlast = "Raid_AltarBlast";
    // 크리스탈(기믹4)
    internal const string Crystal          = "Raid_Crystal";
    internal const string CrystalShatter   = "Raid_CrystalShatter";
    internal const string BossShieldBeam   = "Raid_BossShieldBeam";

    /// <summary>
    /// Loads the whole bundle ahead of use.
    /// </summary>
    internal static void Preload() => Loader.Preload();

    /// <summary>
    /// Returns whatever the loader finds for the name. Callers treat null as a missing prefab, and
    /// the crystal beams then skip being built.
    /// </summary>
    internal static GameObject Get(string prefabName) => Loader.Get(prefabName);

    /// <summary>
    /// One loader, created when the type initialises, that every Get and Preload call shares.
    /// </summary>
    private static readonly RiftVfxBundle Loader =
        new RiftVfxBundle("riftraid", "레이드", "절차적 VFX로 폴백");
}
}
