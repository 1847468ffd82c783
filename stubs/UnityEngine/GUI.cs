// Stand-in for the engine's immediate-mode GUI (GUI.skin, GUILayout, GUIStyle): styles held in memory, draw calls do nothing.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { if (other != null) { name = other.name; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor; } }
        public string name { get; set; } = "";
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_kind; internal readonly object m_value;
        internal GUILayoutOption(string kind, object value) { m_kind = kind; m_value = value; }
    }

    public class GUI
    {
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ?? (s_skin = new GUISkin { name = "GameSkin" }); set => s_skin = value; }
    }

    public class GUILayout
    {
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        /// <summary>
        /// Lays out and draws nothing here, while in Unity this adds a label to the current OnGUI
        /// layout.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
    }
}
