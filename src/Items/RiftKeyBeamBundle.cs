using System;
using BepInEx;
using Rift.VFX;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rift.Items
{
    internal static class RiftKeyBeamBundle
    {
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftkey", "균열 열쇠", "빛기둥 없이 진행");

        private static string PrefabNameFor(string tierId)
        {
            // 빛기둥은 평원 번들 1종만 쓴다 — 티어 색은 Attach()의 TintBeam이 입힌다.
            _ = tierId;
            return "RiftKeyBeam_Meadows";
        }

        /// <summary>
        /// <paramref name="parent"/>(보통 드롭 오브젝트) 아래에 빛기둥 프리팹을 <b>스폰</b>하고 티어 색을 입힌다.
        /// 에셋이 없거나 실패하면 null.
        /// </summary>
        internal static GameObject Attach(Transform parent, string tierId)
        {
            try
            {
                if (parent == null) return null;
                var prefab = Loader.Get(PrefabNameFor(tierId));
                if (prefab == null) return null;
                var instance = Object.Instantiate(prefab, parent, false);
                // Rotation isn't reset here; RiftKeyDrop.LateUpdate zeroes the world rotation
                // every frame.
                instance.transform.localPosition = Vector3.zero; // 위치는 호출부가 맞춘다
                TintBeam(instance, tierId);
                return instance;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 균열 열쇠 빛기둥 생성 실패: " + e.Message);
                return null;
            }
        }

        /// <summary>평원 번들에서 임의 모델 1개를 인스턴스화한다(티어 반지 To_Ring 등).</summary>
        internal static GameObject InstantiateModel(Transform parent, string modelName) =>
            InstantiateModel(parent, modelName, null);

        /// <summary>
        /// 티어 틴트는 <b>prefab 스폰 후</b> 런타임에 적용한다.
        /// tierId가 없으면(열쇠/블록) 원본 그대로 스폰한다.
        /// </summary>
        internal static GameObject InstantiateModel(Transform parent, string modelName, string tierId)
        {
            try
            {
                if (parent == null) return null;
                var prefab = Loader.Get(modelName);
                if (prefab == null) return null;
                var instance = Object.Instantiate(prefab, parent, false);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                // Key models get Primary only, with no ground-ring split. An unknown tierId leaves
                // them untinted.
                if (tierId != null)
                {
                    var b = RiftKeyItems.FindBiome(tierId);
                    if (b != null)
                        foreach (var r in instance.GetComponentsInChildren<Renderer>(true)) ApplyTint(r, b.Primary);
                }
                return instance;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 균열 열쇠 모델 생성 실패(" + modelName + "): " + e.Message);
                return null;
            }
        }

        // 빛기둥 = 평원 빛기둥 에셋의 티어 컬러 변형. 틴트 규칙:
        //  - 평원: 틴트하지 않는다.
        //  - 그 외: GroundRing*/Motes 아래 렌더러는 Secondary(없으면 Primary), 나머지는 Primary.
        private static void TintBeam(GameObject root, string tierId)
        {
            var biome = RiftKeyItems.FindBiome(tierId);
            // Meadows is skipped by id, and its Primary is white anyway. An unknown tier id also
            // leaves the beam untinted.
            if (biome == null || tierId == "meadows") return;
            var lit = biome.Secondary ?? biome.Primary;
            int n = 0, m = 0;
            // 카테고리 분기: GroundRing*(원판)/Motes(부유 조각)/그 외(빔·불꽃·빛덩이).
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // 렌더러에서 루트까지 올라가며 카테고리 노드를 찾는다.
                bool sec = false;
                // Walks from the renderer up to and including the root, never past it, so a child
                // named GroundRing* or Motes anywhere above the renderer marks it secondary.
                for (var t = r.transform; t != null && t != root.transform.parent; t = t.parent)
                {
                    if (t.name.StartsWith("GroundRing") || t.name.StartsWith("Motes")) { sec = true; break; }
                    if (t == root.transform) break;
                }
                ApplyTint(r, sec ? lit : biome.Primary);
                if (sec) m++; else n++;
            }
            // Both counts are nonzero on the expected hierarchy. Zero in either means the child
            // names no longer match, and one colour covers the whole beam.
            if (n == 0 || m == 0)
                Plugin.Log.LogWarning($"[Rift] 열쇠 빛기둥 틴트: 렌더러 분류 이상(primary={n}, secondary={m}, tier={tierId}) — 자식 이름 확인 필요");
        }

        /// <summary>_Color를 tint(0~1)로 곱한다 — MaterialPropertyBlock으로 렌더러별로 적용한다.</summary>
        private static void ApplyTint(Renderer r, Color tint)
        {
            var m = r.sharedMaterial;
            if (m == null || !m.HasProperty("_Color")) return;
            // The base colour comes from the shared material, not the property block, so tinting
            // again replaces the colour instead of compounding it. Example: base (1, 0.5, 0.5)
            // times the Blackforest tint (0.25, 0.5, 1) gives (0.25, 0.25, 0.5), and alpha is
            // kept.
            var c = r.sharedMaterial.GetColor("_Color");
            var mpb = new MaterialPropertyBlock();
            // Reads the existing block first so other per-renderer overrides survive. The shared
            // material itself is never changed.
            r.GetPropertyBlock(mpb);
            mpb.SetColor("_Color", new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a));
            r.SetPropertyBlock(mpb);
        }

        internal static void Preload() => Loader.Preload();
    }
}
