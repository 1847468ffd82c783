/*
 * Loads a text material from the riftboard asset bundle on first request and caches it. Callers
 * get null when the bundle file is missing, fails to load, lacks the material or its shader, or
 * the shader is unsupported on the current graphics API, and then keep their usual display. Each
 * of these failures is logged as a warning.
 */
using System;
using System.IO;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 게시판 본문 글자 전용 번들(riftboard)에서 본문 글자 머티리얼(RiftBoardText)을 읽는다.
    /// 파일이 없거나 로드/셰이더 지원에 실패하면 null을 돌려 기존 방식으로 표시한다.
    /// </summary>
    internal static class BoardBundle
    {
        private const string BundleName = "riftboard";
        private const string MaterialName = "RiftBoardText";

        private static AssetBundle _bundle;
        private static Material _material;
        /// <summary>
        /// Set before the first load attempt, so a failed load is never retried and later calls
        /// just return the cached result, which may be null.
        /// </summary>
        private static bool _tried;

        /// <summary>본문 글자 머티리얼. 로드 실패 시 null.</summary>
        internal static Material GetTextMaterial()
        {
            if (!_tried)
            {
                Load();
            }
            return _material;
        }

        private static void Load()
        {
            _tried = true;
            try
            {
                string file = RiftVfxBundle.FilePath(BundleName);
                if (!File.Exists(file))
                {
                    Plugin.Log.LogWarning("[Rift] 게시판 글자 번들 파일(riftboard)을 플러그인 폴더에서 찾지 못함 — 기존 방식으로 표시");
                    return;
                }
                _bundle = AssetBundle.LoadFromFile(file);
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[Rift] 게시판 글자 번들 로드 실패(이미 로드됐거나 버전 불일치) — 기존 방식으로 표시");
                    return;
                }
                // The material must exist, carry a shader, and have that shader report isSupported
                // before it is cached; any exception also leaves the result null.
                Material mat = _bundle.LoadAsset<Material>(MaterialName);
                if (mat == null || mat.shader == null)
                {
                    Plugin.Log.LogWarning("[Rift] 게시판 글자 번들에 머티리얼 " + MaterialName + "이 없음 — 기존 방식으로 표시");
                    return;
                }
                if (!mat.shader.isSupported)
                {
                    Plugin.Log.LogWarning("[Rift] 게시판 글자 셰이더 " + mat.shader.name + "이 이 그래픽 API(" + SystemInfo.graphicsDeviceType + ")에서 지원되지 않음 — 기존 방식으로 표시");
                    return;
                }
                _material = mat;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Rift] 게시판 글자 번들 로드 예외: " + ex.Message + " — 기존 방식으로 표시");
                _material = null;
            }
        }
    }
}
