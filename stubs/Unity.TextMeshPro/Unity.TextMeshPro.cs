// Stand-in for TextMeshPro's Unity.TextMeshPro assembly, which no registry serves: a text that
// holds what is set on it and measures itself roughly. It draws nothing. Enum values equal
// TextMeshPro's.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions { TopLeft = 257 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextAlignmentOptions alignment { get; set; }

        // Half the font size a character and 1.2 times it a line, wrapped at the width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float perChar = fontSize * 0.5f;
            string[] lines = (text ?? "").Split('\n');
            int rows = lines.Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * perChar / width)));
            return new Vector2(Math.Min(width, lines.Max(l => l.Length) * perChar), rows * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
