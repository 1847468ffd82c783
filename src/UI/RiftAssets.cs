/*
 * Each class holds one static RiftVfxBundle loader for a named asset bundle, built from the bundle
 * name, a label and fallback text, and passes sprite or prefab lookups to it.
 */
using Rift.VFX;
using UnityEngine;

namespace Rift.UI
{
    internal static class RiftLivesBundle
    {
        private static readonly RiftVfxBundle Loader =
            new("riftlives", "목숨 하트", "텍스트 하트로 표시");

        internal static Sprite GetSprite(string name)
            => Loader.GetSprite(name);
    }

    /// <summary>
    /// 현황판 창 번들 "riftboardui"의 창 프리팹 RiftBoard. 번들이 없으면 null(창을 열지 않는다).
    /// </summary>
    internal static class RiftBoardBundle
    {
        private static readonly RiftVfxBundle Loader =
            new("riftboardui", "현황판 창", "현황판 창 없이 진행");

        /// <summary>
        /// Null means the bundle or prefab is missing, in which case the board window is not
        /// opened.
        /// </summary>
        internal static GameObject GetPrefab()
            => Loader.Get("RiftBoard");
    }

    internal static class RiftSpectateBundle
    {
        private static readonly RiftVfxBundle Loader =
            new("riftspectate", "관전 마우스 아이콘", "아이콘 없이 글자만 표시");

        internal static Sprite GetSprite(string name)
            => Loader.GetSprite(name);
    }
}
