using Rift.VFX;
using UnityEngine;

namespace Rift.UI
{
    internal static class RiftLivesBundle
    {
        /// <summary>
        /// Each bundle class holds one loader, created once for the class and shared by every
        /// GetSprite call.
        /// </summary>
        private static readonly RiftVfxBundle Loader =
            new("riftlives", "목숨 하트", "텍스트 하트로 표시");

        internal static Sprite GetSprite(string name)
            => Loader.GetSprite(name);
    }

    internal static class RiftSpectateBundle
    {
        private static readonly RiftVfxBundle Loader =
            new("riftspectate", "관전 마우스 아이콘", "아이콘 없이 글자만 표시");

        internal static Sprite GetSprite(string name)
            => Loader.GetSprite(name);
    }
}
