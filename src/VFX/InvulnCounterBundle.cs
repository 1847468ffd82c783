using UnityEngine;

namespace Rift.VFX;

/// <summary>
/// "무적 카운터" 에셋 리졸버.
/// 번들이 없으면 머리 위 글자 표시로 폴백.
/// </summary>
internal static class InvulnCounterBundle
{
    internal const string PrefabName = "RiftInvulnCounter";

    internal static GameObject GetPrefab() => Loader.Get(PrefabName);

    /// <summary>
    /// Declared below GetPrefab, but static initialization runs before any call to it.
    /// </summary>
    private static readonly RiftVfxBundle Loader = new RiftVfxBundle(
        "riftinvuln", "무적 카운터", "머리 위 글자 표시로 폴백");
}
