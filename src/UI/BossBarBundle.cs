/*
 * Supplies the boss health bar prefab for a 3- or 4-segment layout from an asset bundle beside the
 * plugin. It returns null whenever the bar can't be used, so callers keep the stock bar. GetPrefab
 * maps the segment count to a prefab name and caches the result per name. The first miss triggers
 * a single bundle load, then an asset lookup and a shader check. Failures are cached as null too,
 * and MarkFailed can force that state later, so a rejected prefab is not looked up again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rift.VFX;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.UI
{
    /// <summary>
    /// 리프트 3/4구간 보스 체력바 에셋번들 로더.
    /// - 번들 "riftbossbar"에 프리팹 RiftBossBar(3구간)/RiftBossBar4(4구간)가 들어 있다.
    /// - 프리팹 Renderer/Graphic 의 셰이더가 모두 지원되는지 검사해 하나라도 빠지면 null 을 돌려
    ///   바닐라 보스 바로 폴백한다.
    /// </summary>
    internal static class BossBarBundle
    {
        /// <summary>
        /// Cache keyed by prefab name. A null value is a remembered failure, not an absent entry,
        /// because TryGetValue still returns true for it and GetPrefab then skips LoadPrefab.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        private const string BundleName = "riftbossbar";
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before the load attempt, so the bundle file is opened at most once for the lifetime
        /// of this static class, even if loading throws.
        /// </summary>
        private static bool _tried;

        private static string NameFor(int segCount)
        {
            // Any count other than 4 selects the 3-segment prefab, so 3 and 5 both give
            // RiftBossBar.
            return segCount == 4 ? "RiftBossBar4" : "RiftBossBar";
        }

        internal static GameObject GetPrefab(int segCount)
        {
            string prefabName = NameFor(segCount);
            if (!Prefabs.TryGetValue(prefabName, out GameObject prefab))
            {
                prefab = LoadPrefab(prefabName);
                Prefabs[prefabName] = prefab;
            }

            return prefab;
        }

        internal static bool IsAvailable(int segCount)
        {
            return GetPrefab(segCount) != null;
        }

        internal static void MarkFailed(int segCount)
        {
            // Overwrites the cache with null, so later GetPrefab and IsAvailable calls report the
            // bar as unavailable without touching the bundle again.
            Prefabs[NameFor(segCount)] = null;
        }

        private static GameObject LoadPrefab(string prefabName)
        {
            if (!_tried) Load();
            if (_bundle == null) return null;
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Rift] 보스 체력바 번들에 프리팹이 없음: " + prefabName + " - 해당 보스는 바닐라 보스 바 유지");
                return null;
            }

            if (!ShadersSupported(prefab, out string badShader))
            {
                Plugin.Log.LogWarning(string.Format(
                    "[Rift] 보스 체력바 프리팹 {0}의 셰이더 {1}가 이 그래픽 API({2})에서 지원되지 않음 - 바닐라 보스 바 유지",
                    prefabName, badShader, SystemInfo.graphicsDeviceType));
                return null;
            }

            return prefab;
        }

        private static void Load()
        {
            // Marked first, so neither a missing file nor an exception leads to another attempt.
            // In those cases _bundle stays null and every later LoadPrefab returns null.
            _tried = true;
            try
            {
                string path = RiftVfxBundle.FilePath(BundleName);
                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning("[Rift] 보스 체력바 번들 파일(riftbossbar)을 플러그인 폴더에서 찾지 못함 - 바닐라 보스 바 유지");
                    return;
                }

                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[Rift] 보스 체력바 번들 로드 실패(이미 로드됐거나 버전 불일치) - 바닐라 보스 바 유지");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 보스 체력바 번들 로드 예외: " + e.Message + " - 바닐라 보스 바 유지");
                _bundle = null;
            }
        }

        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // The true argument includes inactive children, so disabled parts of the bar are
            // checked as well as visible ones.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    // An empty material slot is skipped. A material whose shader is missing counts
                    // as unsupported and is reported by the name "(null)".
                    if (material == null) continue;
                    if (material.shader == null || !material.shader.isSupported)
                    {
                        badShader = material.shader != null ? material.shader.name : "(null)";
                        return false;
                    }
                }
            }

            // UI elements carry their material on Graphic rather than Renderer, so they are
            // checked in a second pass with the same rule; the first failure found in either pass
            // decides the result.
            foreach (Graphic graphic in prefab.GetComponentsInChildren<Graphic>(true))
            {
                Material material = graphic.material;
                if (material == null) continue;
                if (material.shader == null || !material.shader.isSupported)
                {
                    badShader = material.shader != null ? material.shader.name : "(null)";
                    return false;
                }
            }

            return true;
        }
    }
}
