/*
 * Loads the key beam prefab and key models from the "riftkey" bundle through a shared loader and
 * instantiates them under a given parent with zeroed local transforms. Both creation paths return
 * null instead of throwing when the parent is missing, the asset is not available or instantiation
 * fails, and they log a warning in the exception case. Colouring goes through ApplyTint, which
 * multiplies the material's own _Color by a biome colour in a per-renderer property block, so the
 * shared material itself is left unchanged.
 */
using System;
using Rift.Util;
using UnityEngine;

namespace Rift.Items {
    /// <summary>
    /// riftkey asset bundle에서 열쇠 빛기둥 프리팹과 열쇠 모델을 꺼낸다. 로딩은 RiftVfxBundle을 재사용한다.
    /// </summary>
    internal static class RiftKeyBeamBundle {
        private static readonly Rift.VFX.RiftVfxBundle Loader = new Rift.VFX.RiftVfxBundle(
            assetKey: "riftkey",
            displayLabel: "균열 열쇠",
            fallbackSummary: "빛기둥 없이 진행");

        /// <summary>
        /// Forwards to the shared loader; Attach and InstantiateModel both handle a null Get
        /// result, so a missing asset only means nothing is created.
        /// </summary>
        internal static void Preload() => Loader.Preload();

        /// <summary>부모 아래에 빛기둥 인스턴스를 만든다(localPosition zero). 바이옴 색으로 틴트한다.</summary>
        internal static GameObject Attach(Transform parent, string tierId) {
            try {
                if (parent == null) return null;
                // Every tier resolves to the same prefab name, so tiers differ only through
                // TintBeam.
                var src = Loader.Get(PrefabNameFor(tierId));
                if (src == null) return null;
                // worldPositionStays false keeps the prefab's local values relative to the parent,
                // and localPosition is then forced to zero so the beam sits on the parent's
                // origin.
                var beam = UnityEngine.Object.Instantiate(src, parent, worldPositionStays: false);
                beam.transform.localPosition = Vector3.zero;
                TintBeam(beam, tierId);
                return beam;
            } catch (Exception e) {
                Plugin.Log.LogWarning($"[Rift] 균열 열쇠 빛기둥 생성 실패: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// 바닥 드롭 전용 — 모델을 인스턴스화해 부모 아래에 두고 트랜스폼을 정규화한다.
        /// tierId가 주어지면 모델 자신의 머티리얼 색에 바이옴 primary 색을 곱한다.
        /// </summary>
        internal static GameObject InstantiateModel(Transform parent, string modelName) => InstantiateModel(parent, modelName, null);

        internal static GameObject InstantiateModel(Transform parent, string modelName, string tierId) {
            try {
                if (parent == null) return null;
                var src = Loader.Get(modelName);
                if (src == null) return null;
                var model = UnityEngine.Object.Instantiate(src, parent, worldPositionStays: false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                // The two-argument overload passes null here, so it leaves the model's colours
                // untouched; an unknown tier also gives no tint.
                if (tierId != null) {
                    var biome = RiftKeyItems.FindBiome(tierId);
                    if (biome != null) {
                        foreach (var r in model.GetComponentsInChildren<Renderer>(true)) ApplyTint(r, biome.Primary);
                    }
                }
                return model;
            } catch (Exception e) {
                Plugin.Log.LogWarning($"[Rift] 균열 열쇠 모델 생성 실패({modelName}): {e.Message}");
                return null;
            }
        }

        /// <summary>모든 바이옴이 같은 빛기둥 프리팹을 쓰고 색은 TintBeam에서 입힌다.</summary>
        private static string PrefabNameFor(string tierId) => "RiftKeyBeam_Meadows";

        /// <summary>자식명 기준 분류(GroundRing/Motes → Secondary, 나머지 → Primary, meadows/미등록 바이옴 → 변경 없음)로 Renderer별 색을 입히고, 한쪽 분류가 비면 로그로 남긴다.</summary>
        private static void TintBeam(GameObject root, string tierId) {
            var biome = RiftKeyItems.FindBiome(tierId);
            // Meadows and unknown tiers keep the prefab's own colours; a biome without a secondary
            // colour tints every renderer with its primary.
            if (biome == null || tierId == "meadows") return;
            var secondary = biome.Secondary ?? biome.Primary;
            int primaryCount = 0, secondaryCount = 0;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) {
                bool isSecondary = false;
                // Walks from the renderer up through its ancestors and stops after checking root
                // itself, so a GroundRing or Motes name anywhere on that chain, root included,
                // marks the renderer as secondary.
                for (Transform t = r.transform; t != null && t != root.transform.parent; t = t.parent) {
                    if (t.name.StartsWith("GroundRing") || t.name.StartsWith("Motes")) { isSecondary = true; break; }
                    if (t == root.transform) break;
                }
                ApplyTint(r, isSecondary ? secondary : biome.Primary);
                if (isSecondary) secondaryCount++; else primaryCount++;
            }
            // A zero count on either side means the child names did not give the expected split;
            // the beam is still shown, but the mismatch is logged.
            if (primaryCount == 0 || secondaryCount == 0) {
                Plugin.Log.LogWarning($"[Rift] 열쇠 빛기둥 틴트: 렌더러 분류 이상(primary={primaryCount}, secondary={secondaryCount}, tier={tierId}) — 자식 이름 확인 필요");
            }
        }

        private static void ApplyTint(Renderer r, Color tint) {
            var mat = r.sharedMaterial;
            // Materials without a _Color property are skipped without a message.
            if (mat == null || !mat.HasProperty("_Color")) return;
            // The base colour comes from the shared material, not from the property block, so
            // tinting the same renderer twice replaces the colour instead of compounding it.
            var baseColor = mat.GetColor("_Color");
            var block = new MaterialPropertyBlock();
            // Reading the existing block first keeps any other per-renderer overrides already
            // stored in it.
            r.GetPropertyBlock(block);
            // Component-wise product that keeps the base alpha: base (1, 0.5, 0.2, 0.8) with tint
            // (0.5, 1, 1) gives (0.5, 0.5, 0.2, 0.8).
            block.SetColor("_Color", new Color(baseColor.r * tint.r, baseColor.g * tint.g, baseColor.b * tint.b, baseColor.a));
            r.SetPropertyBlock(block);
        }
    }
}
