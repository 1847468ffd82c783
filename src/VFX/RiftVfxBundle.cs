/*
 * Loads one AssetBundle from the plugin's own folder on first use and hands out its prefabs and
 * sprites by name, each remembered in a per-name cache. Get, GetSprite and Preload all funnel
 * through a single Load attempt guarded by _tried. Prefabs pass a shader check before being
 * returned, and a failed load, a missing asset or a rejected prefab each yields null with a
 * warning. Callers can then use their own fallback. SealBundle wraps one shared loader for the
 * seal bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rift.VFX
{
    /// <summary>
    /// AssetBundle loader for VFX packages stored in the plugin folder.
    /// Prefabs are fetched by name, cached, and shader-checked: a prefab whose shaders are missing
    /// or unsupported under the current graphics API is discarded so the caller can fall back to
    /// the procedural VFX.
    /// </summary>
    internal sealed class RiftVfxBundle
    {
        private readonly string _bundleName;
        private readonly string _label;
        private readonly string _fallback;
        private AssetBundle _bundle;
        /// <summary>
        /// Set at the start of the first Load, so a missing or failed bundle is not retried and
        /// later calls keep returning null.
        /// </summary>
        private bool _tried;
        /// <summary>
        /// Holds null entries as well as prefabs, so each absent or rejected name is looked up and
        /// logged only once.
        /// </summary>
        private readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, Sprite> _spriteCache = new Dictionary<string, Sprite>();

        internal RiftVfxBundle(string bundleName, string label, string fallback = "절차적 VFX로 폴백")
        {
            _bundleName = bundleName;
            _label = label;
            _fallback = fallback;
        }

        internal void Preload()
        {
            if (!_tried) Load();
        }

        /// <summary>Instantiate-ready prefab (cached), or null if unavailable/rejected.</summary>
        internal GameObject Get(string prefabName)
        {
            // Lazy load: the first Get triggers the file read if Preload was never called.
            if (!_tried) Load();
            if (_bundle == null) return null;
            GameObject cached;
            if (_cache.TryGetValue(prefabName, out cached)) return cached;
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
                Plugin.Log.LogWarning("[Rift] " + _label + " VFX 번들에 프리팹이 없음: " + prefabName + " — " + _fallback);
            else
            {
                string bad;
                // Reports only the first unsupported shader found, and the prefab is replaced by
                // null so callers see it as unavailable.
                if (!ShadersSupported(prefab, out bad))
                {
                    Plugin.Log.LogWarning("[Rift] " + _label + " VFX 프리팹 " + prefabName + "의 셰이더 "
                        + bad + "가 이 그래픽 API(" + SystemInfo.graphicsDeviceType + ")에서 지원되지 않음 — " + _fallback);
                    prefab = null;
                }
            }
            _cache[prefabName] = prefab;   // cache negative results too
            return prefab;
        }

        internal Sprite GetSprite(string spriteName)
        {
            if (!_tried) Load();
            if (_bundle == null) return null;
            Sprite cached;
            if (_spriteCache.TryGetValue(spriteName, out cached)) return cached;
            Sprite sprite = _bundle.LoadAsset<Sprite>(spriteName);
            if (sprite == null)
                Plugin.Log.LogWarning("[Rift] " + _label + " 번들에 스프라이트가 없음: " + spriteName + " — " + _fallback);
            _spriteCache[spriteName] = sprite;   // cache negative results too
            return sprite;
        }

        /// <summary>
        /// Resolves the bundle name against the directory of the executing plugin assembly, not the
        /// game's working directory.
        /// </summary>
        internal static string FilePath(string bundleName) => Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), bundleName);

        private void Load()
        {
            // Marked before the try so an exception still counts as the one attempt.
            _tried = true;
            try
            {
                string path = FilePath(_bundleName);
                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning("[Rift] " + _label + " VFX 번들 파일(" + _bundleName + ")을 플러그인 폴더에서 찾지 못함 — " + _fallback);
                    return;
                }
                // A null result here, without an exception, still leaves _bundle null and every
                // later lookup returns null.
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                    Plugin.Log.LogWarning("[Rift] " + _label + " VFX 번들 로드 실패(이미 로드됐거나 버전 불일치) — " + _fallback);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] " + _label + " VFX 번들 로드 예외: " + e.Message + " — " + _fallback);
                _bundle = null;
            }
        }

        /// <summary>True if every material used by the prefab has a shader that exists and is
        /// isSupported under the current graphics API.</summary>
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Passing true includes inactive children, so disabled renderers in the prefab are
            // checked too.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                Material[] mats = r.sharedMaterials;
                foreach (Material m in mats)
                {
                    // Empty material slots are ignored rather than treated as failures.
                    if (m == null) continue;
                    if (m.shader == null || !m.shader.isSupported)
                    {
                        badShader = m.shader != null ? m.shader.name : "(null)";
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>Twin-seal VFX ("riftseal" bundle): Rift_SealSun/Moon/Beam/Shield/ShieldHit/Success/Fail.</summary>
    internal static class SealBundle
    {
        /// <summary>
        /// Built when SealBundle is first touched, and every caller shares this one loader and its
        /// caches.
        /// </summary>
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftseal", "쌍둥이 봉인");

        internal static void Preload() => Loader.Preload();
        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);
    }
}
