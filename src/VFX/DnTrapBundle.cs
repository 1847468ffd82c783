using UnityEngine;

namespace Rift.VFX
{
    // 북부 균열 에디터 프리팹 번들(riftdntraps) — 흔들리는 추, 빛 막의 공용 로딩
    // 창구. 묶음이 빠지거나 계약이 깨지면 단색 상자 칼날로 폴백하고 빛 막은 생략한다.
    internal static class DnTrapBundle
    {
        /// <summary>
        /// The constant also becomes the name of every spawned copy, so spawned blades can be found
        /// by this name.
        /// </summary>
        internal const string PendulumArm = "Rift_DN_PendulumArm"; // 축 아래로 늘어진 칼날
        internal const string Curtain = "Rift_DN_Curtain";         // 빛 막

        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftdntraps", "북부 균열 함정", "단색 상자 칼날로 폴백");

        // 렌더러 bounds 가 이 판정 상자(min/max) 안에 들어와야 계약을 만족한다.
        private const float MaxX = 1.74f; // 판정 반폭 1.6 + 여유 0.14
        private const float MinY = -8.02f; // 판정 하단 -8.0 + 여유 0.02
        private const float MaxY = 0.02f; // 판정 피벗 0.0 + 여유 0.02
        private const float MaxZ = 0.195f; // 판정 반두께 0.18 + 여유 0.015

        /// <summary>
        /// Checked once per process on the first spawned copy. Once a copy fails, every later call
        /// returns null without instantiating.
        /// </summary>
        private static bool _checked;
        private static bool _bad;
        private static bool _curtainChecked;
        private static bool _curtainBad;

        // 칼날 사본. 계약 위반 판정은 첫 사본 때 한 번.
        internal static GameObject SpawnPendulumArm()
        {
            GameObject prefab = Loader.Get(PendulumArm);
            if (prefab == null) return null;
            if (_checked && _bad) return null;
            var go = Object.Instantiate(prefab);
            go.name = PendulumArm;
            // Scale is reset before the check so the renderer bounds are measured against the hit
            // box at unit size.
            go.transform.localScale = Vector3.one;
            if (!_checked)
            {
                _checked = true;
                string violation = ContractViolation(go);
                if (violation != null)
                {
                    _bad = true;
                    Plugin.Log.LogWarning("[Rift] 북부 균열 함정 프리팹 Rift_DN_PendulumArm 계약 위반(" + violation + ") — 단색 상자 칼날로 폴백");
                }
            }
            if (_bad)
            {
                Object.Destroy(go);
                return null;
            }
            return go;
        }

        // 빛 막 사본. 망가진 계약에선 막 표시 생략.
        internal static GameObject SpawnCurtain()
        {
            // Once the curtain is known to be bad, the bundle lookup is skipped as well.
            if (_curtainChecked && _curtainBad) return null;
            GameObject prefab = Loader.Get(Curtain);
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab);
            go.name = Curtain;
            if (!_curtainChecked)
            {
                _curtainChecked = true;
                string violation = null;
                // The curtain contract only forbids ZNetView and Collider. There is no bounds
                // check here.
                if (go.GetComponentInChildren<ZNetView>(true) != null) violation = "ZNetView 있음";
                else if (go.GetComponentInChildren<Collider>(true) != null) violation = "Collider 있음";
                if (violation != null)
                {
                    _curtainBad = true;
                    Plugin.Log.LogWarning("[Rift] 북부 균열 함정 프리팹 Rift_DN_Curtain 계약 위반(" + violation + ") — 빛 막 생략");
                }
            }
            if (_curtainBad) { Object.Destroy(go); return null; }
            return go;
        }

        /// <summary>
        /// Returns null when the copy passes, otherwise a short reason for the log. ZNetView is
        /// checked first, then Collider, then the bounds.
        /// </summary>
        private static string ContractViolation(GameObject go)
        {
            if (go.GetComponentInChildren<ZNetView>(true) != null) return "ZNetView 있음";
            if (go.GetComponentInChildren<Collider>(true) != null) return "Collider 있음";
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle and other renderer types are not held to the hit box.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Bounds b = renderer.bounds;
                // Y is one-sided because the blade hangs below its pivot, so only -8.02..0.02 is
                // allowed. A max.x of 1.75 fails against 1.74.
                if (b.min.x < -MaxX || b.max.x > MaxX
                    || b.min.y < MinY || b.max.y > MaxY
                    || b.min.z < -MaxZ || b.max.z > MaxZ)
                    return renderer.name + " bounds " + b.min + " ~ " + b.max + "가 판정 상자 밖";
            }
            return null;
        }
    }
}
