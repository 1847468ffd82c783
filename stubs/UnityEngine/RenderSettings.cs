// Stand-in for the engine's RenderSettings, SystemInfo and ColorUtility: scene fog values held in memory, a fixed device description, HTML colour parsing.
using System;
using System.Globalization;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always reports GraphicsDeviceType.Null. Unity gives that value only when running without
        /// a graphics device.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class ColorUtility
    {
        /// <summary>
        /// Only these thirteen names are recognised. Unity's named-colour list also includes names
        /// such as silver, navy, teal and maroon.
        /// </summary>
        static readonly (string, Color)[] Named =
        {
            ("red", Color.red), ("cyan", Color.cyan), ("blue", Color.blue), ("yellow", new Color(1f, 1f, 0f)), ("white", Color.white),
            ("black", Color.black), ("green", new Color(0f, 128f / 255f, 0f)), ("lime", new Color(0f, 1f, 0f)), ("magenta", Color.magenta),
            ("grey", new Color(128f / 255f, 128f / 255f, 128f / 255f)), ("gray", new Color(128f / 255f, 128f / 255f, 128f / 255f)),
            ("orange", new Color(1f, 165f / 255f, 0f)), ("purple", new Color(128f / 255f, 0f, 128f / 255f))
        };

        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#')
            {
                foreach (var (n, c) in Named) if (string.Equals(n, s, StringComparison.OrdinalIgnoreCase)) { color = c; return true; }
                return false;
            }
            s = s.Substring(1);
            foreach (char ch in s) if (!Uri.IsHexDigit(ch)) return false;
            if (s.Length == 3 || s.Length == 4) { var sb = new System.Text.StringBuilder(); foreach (char ch in s) sb.Append(ch).Append(ch); s = sb.ToString(); }
            if (s.Length != 6 && s.Length != 8) return false;
            byte H(int i) => byte.Parse(s.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            color = new Color32(H(0), H(2), H(4), s.Length == 8 ? H(6) : (byte)255);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
