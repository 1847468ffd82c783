using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Procedural textures for the mist zones: a soft circular dot and a skull warning mark.
    /// </summary>
    internal static class MistTextures
    {
        static Texture2D _dot, _skull;

        /// <summary>A white soft-edged circle, tinted by the material's colour.</summary>
        internal static Texture2D SoftDot()
        {
            // Built once and cached for the rest of the session.
            if (_dot != null) return _dot;
            const int S = 32;
            Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "Rift_MistDot" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Distance from the pixel to the texture centre, normalised by half the width.
                    // It is 0 at the centre and 1 at the edge midpoints, and above 1 toward the
                    // corners, which get alpha 0.
                    float d = Mathf.Sqrt((x - (S - 1) / 2f) * (x - (S - 1) / 2f) + (y - (S - 1) / 2f) * (y - (S - 1) / 2f)) / (S / 2f);
                    float a = Mathf.Clamp01(1f - d);
                    // Squaring steepens the falloff: d = 0.5 gives alpha 0.25, about 63.
                    a *= a;
                    px[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            t.SetPixels32(px);
            // No mipmaps, and the pixel data is released from CPU memory, so the texture can no
            // longer be read back.
            t.Apply(false, true);
            _dot = t;
            return _dot;
        }

        /// <summary>
        /// The skull warning mark: a round cranium over a shorter jaw, with oval eye sockets,
        /// a nose bridge and three tooth gaps. White on transparency; tinted where it is used.
        /// </summary>
        internal static Texture2D Skull()
        {
            if (_skull != null) return _skull;
            const int S = 64;
            Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "Rift_MistSkull" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Pixel centres map to -1..1. Unity row 0 is the bottom, so a positive v is
                    // the upper half.
                    float u = (x + 0.5f) / S * 2f - 1f;   // -1..1
                    float v = (y + 0.5f) / S * 2f - 1f;
                    bool on;
                    // cranium: ellipse centred just above the eye line
                    if ((u * u) / (0.78f * 0.78f) + ((v - 0.2f) * (v - 0.2f)) / (0.74f * 0.74f) <= 1f) on = true;
                    // jaw: a shorter block under the cranium
                    else if (Mathf.Abs(u) <= 0.42f && v >= -0.78f && v <= -0.2f) on = true;
                    else on = false;
                    // eye sockets cut from the cranium
                    if (Eye(u, v, -0.34f) || Eye(u, v, 0.34f)) on = false;
                    // nose bridge
                    if (Mathf.Abs(u) <= 0.09f && v >= -0.32f && v <= -0.12f) on = false;
                    // bite: three teeth-gaps through the lower jaw
                    if (v >= -0.78f && v <= -0.5f && (Mathf.Abs(u) < 0.03f || Mathf.Abs(u - 0.2f) < 0.03f || Mathf.Abs(u + 0.2f) < 0.03f)) on = false;
                    // Alpha is either fully on or off, with no edge smoothing.
                    px[y * S + x] = on ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            _skull = t;
            return _skull;
        }

        /// <summary>
        /// An ellipse 0.17 wide and 0.2 tall (half-axes) centred at height 0.12 and horizontal
        /// offset cx.
        /// </summary>
        static bool Eye(float u, float v, float cx)
        {
            return ((u - cx) * (u - cx)) / (0.17f * 0.17f) + ((v - 0.12f) * (v - 0.12f)) / (0.2f * 0.2f) <= 1f;
        }
    }
}
