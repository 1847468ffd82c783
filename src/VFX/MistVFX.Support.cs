using UnityEngine;

namespace Rift.VFX
{
    // 2·3단계 보스 VFX가 함께 쓰는 보조 코드 — 재료 캐시와 번들 도우미
    internal static partial class MistVFX
    {
        // ===== 공용 재료 캐시 =====
        private static Mesh _disc;
        private static Material _lineMat, _dotMat, _skullMat, _goldFill, _purpleFill, _redFill;
    }

    // 목표 지점으로 부드럽게 따라가는 VFX
    internal class MistFollow : MonoBehaviour
    {
        internal Vector3 Target;
        /// <summary>
        /// The exponential factor makes the follow speed independent of frame rate, closing about
        /// 10/s of the remaining gap.
        /// </summary>
        private void LateUpdate()
        { transform.position = Vector3.Lerp(transform.position, Target, 1f - Mathf.Exp(-10f * Time.deltaTime)); }
    }

    // 설산 VFX 번들 로딩 (riftmountain)
    internal static class MountainBundle
    {
        private static readonly RiftVfxBundle Loader =
            new RiftVfxBundle("riftmountain", "설산", "절차적 VFX로 폴백");

        internal static void Preload() { Loader.Preload(); }
        internal static GameObject Get(string prefabName) { return Loader.Get(prefabName); }
    }
}
