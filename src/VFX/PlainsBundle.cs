/*
 * Holds the prefab names for plains-boss effects in the riftplains bundle and passes preloading
 * and lookup through to a shared RiftVfxBundle loader.
 */
using Rift.Util;
using UnityEngine;

namespace Rift.VFX;

/// <summary>
/// 평원 보스 VFX의 이름 있는 import prefab과 번들 로더입니다.
/// </summary>
internal static class PlainsBundle
{
    private static readonly RiftVfxBundle Loader = new("riftplains", "평원", "절차적 VFX로 폴백");
    private const string ResourceName = "Rift.asset.riftplains";
    /// <summary>
    /// Callers pass these names to Get to fetch the matching imported prefab.
    /// </summary>
    internal const string LavaPillar = "Plains_LavaPillar";
    internal const string NovaCharge = "Plains_NovaCharge";
    internal const string NovaRing = "Plains_NovaRing";
    internal const string RotaryCircle = "Plains_RotaryCircle";
    internal const string SafeCircle = "Plains_SafeCircle";
    internal const string FlameLanes = "Plains_FlameLanes";
    internal const string MeteorSpike = "Plains_MeteorSpike";
    internal const string HealZone = "Plains_HealZone";
    internal const string HealTarget = "Plains_HealTarget";
    internal const string DamageZone = "Plains_DamageZone";

    /// <summary>
    /// Both calls forward directly to the loader, which holds the bundle state.
    /// </summary>
    internal static void Preload() => Loader.Preload();
    internal static GameObject Get(string prefabName) => Loader.Get(prefabName);
}
