/*
 * Builds two white alpha-mask textures from code on first request and keeps each in a static
 * field, so later calls return the same Texture2D. Both fill a Color32 array pixel by pixel and
 * upload it with SetPixels32. Apply(false, true) skips mipmaps and marks the texture no longer
 * readable, so the pixels cannot be read back or edited afterwards. Colour is meant to come from
 * the material, and shape only from alpha.
 */
using UnityEngine;

namespace Rift.VFX {
    // Textures for the mist FX, baked from code so no art assets or bundle rebuild are needed.
    internal static class MistTextures {
        /// <summary>
        /// These are lazy caches; a destroyed texture compares equal to null under Unity's
        /// operator, so the next call rebuilds it.
        /// </summary>
        private static Texture2D _dot;
        private static Texture2D _skull;

        // Soft round glow sprite.
        internal static Texture2D SoftDot() {
            if (_dot != null) return _dot;
            const int s = 32;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "Rift_MistDot" };
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++) {
                for (int x = 0; x < s; x++) {
                    // d is the distance from the grid centre (15.5, 15.5) divided by 16, so corner
                    // pixels exceed 1 and clamp to zero alpha. Squaring gives a soft falloff:
                    // pixel (15,15) has d≈0.044 and a≈0.91, while d=0.5 gives a=0.25 and byte 63
                    // after truncation.
                    float dx = x - (s - 1) * 0.5f, dy = y - (s - 1) * 0.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / (s * 0.5f);
                    float a = Mathf.Clamp01(1f - d); a *= a;
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            t.SetPixels32(px); t.Apply(false, true);
            _dot = t;
            return _dot;
        }

        // Skull rendered as a white silhouette.
        internal static Texture2D Skull() {
            if (_skull != null) return _skull;
            const int s = 64;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "Rift_MistSkull" };
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++) {
                for (int x = 0; x < s; x++) {
                    // Sampling pixel centres keeps u and v symmetric: x=0 maps to -0.984 and x=63
                    // to 0.984.
                    float u = (x + 0.5f) / s * 2f - 1f;     // -1..1 left->right
                    float v = (y + 0.5f) / s * 2f - 1f;     // -1..1 bottom->top
                    bool solid = false;
                    // Order matters: the cranium and jaw fills come first, and the later tests
                    // only clear pixels. Moving a fill after a cut-out would plug that hole.
                    if ((u * u) / (0.78f * 0.78f) + ((v - 0.2f) * (v - 0.2f)) / (0.74f * 0.74f) <= 1f) solid = true; // cranium
                    if (Mathf.Abs(u) <= 0.42f && v >= -0.78f && v <= -0.2f) solid = true;                            // jaw
                    if (Eye(u, v, -0.34f) || Eye(u, v, 0.34f)) solid = false;                                          // eye sockets
                    if (Mathf.Abs(u) <= 0.09f && v >= -0.32f && v <= -0.12f) solid = false;                            // nose
                    // Each slit has half-width 0.03, and one pixel spans 0.03125 in u, so each
                    // slit removes about two columns at u=0 and u=±0.2.
                    if (v >= -0.78f && v <= -0.5f && (Mathf.Abs(u) < 0.03f || Mathf.Abs(u - 0.2f) < 0.03f || Mathf.Abs(u + 0.2f) < 0.03f)) solid = false; // teeth
                    // Alpha is either 0 or 255, so the silhouette has hard, unsmoothed edges.
                    px[y * s + x] = solid ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }
            t.SetPixels32(px); t.Apply(false, true);
            _skull = t;
            return _skull;
        }

        /// <summary>
        /// Ellipse test centred at (cx, 0.12) with half-width 0.17 and half-height 0.2; a value of
        /// at most 1 means inside.
        /// </summary>
        private static bool Eye(float u, float v, float cx) {
            return ((u - cx) * (u - cx)) / (0.17f * 0.17f) + ((v - 0.12f) * (v - 0.12f)) / (0.2f * 0.2f) <= 1f;
        }
    }
}
