// Stand-in for the engine's TextMesh, Font and text enums (FontStyle, TextAnchor, wrap modes): text settings held in memory.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Font : Object
    {
        Material m_material;
        public Font() { }
        public Font(string name) { this.name = name; }
        public static event System.Action<Font> textureRebuilt;
        public int fontSize { get; private set; } = 16;
        // The font's glyph material, with its glyph texture as main texture.
        public Material material
        {
            get => m_material ?? (m_material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", mainTexture = new Texture2D(1, 1, TextureFormat.Alpha8, false) { name = "Font Texture" } });
            set => m_material = value;
        }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        /// <summary>
        /// RequestCharactersInTexture does nothing here and textureRebuilt is never raised, unlike
        /// Unity, which renders the requested glyphs into the font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size) { }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public float lineSpacing { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }
}
