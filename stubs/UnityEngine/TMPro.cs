// Stand-in for the engine's TextMeshPro (TMPro): TMP_Text and TextMeshProUGUI with text settings held in memory.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;

        // Plain estimate of the laid-out size: half the font size per character, lines of 1.2 font sizes, wrapped to the width when one is given.
        public UnityEngine.Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "") : (text ?? "");
            float charW = fontSize * 0.5f, lineH = fontSize * 1.2f;
            int perLine = width > 0f && enableWordWrapping ? System.Math.Max(1, (int)(width / charW)) : int.MaxValue;
            int lines = 0, longest = 0;
            foreach (var line in plain.Split('\n'))
            {
                int n = line.Length;
                lines += n == 0 ? 1 : (n + perLine - 1) / perLine;
                longest = System.Math.Max(longest, System.Math.Min(n, perLine));
            }
            return new UnityEngine.Vector2(longest * charW, lines * lineH);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
