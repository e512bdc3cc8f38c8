// Plain stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI: the text settings, and a plain
// fixed-size layout of the text without its rich-text tags (each character half the font size
// wide, lines one font size high, explicit line breaks only). Not TextMeshPro's code; only what
// the plugin and the other stand-ins call.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // Horizontal part in the low byte (left 1, center 2, right 4), vertical part in the high byte
    // (top 256, middle 512, bottom 1024).
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        Right = 516
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    public enum FontStyles
    {
        Normal = 0
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public struct TMP_CharacterInfo
    {
        public int lineNumber;
        public Vector3 bottomLeft;
    }

    // Heights are positions in the text's local space.
    public struct TMP_LineInfo
    {
        public float ascender;
        public float baseline;
        public float descender;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo;
        public int lineCount;
        public TMP_LineInfo[] lineInfo;
    }

    public abstract class TMP_Text : Graphic
    {
        private const float CharWidth = 0.5f;
        private const float Ascent = 0.8f;
        private const float Descent = 0.2f;

        [SerializeField]
        private string m_text = "";
        [SerializeField]
        private float m_fontSize = 36f;
        [SerializeField]
        private TextAlignmentOptions m_alignment = TextAlignmentOptions.TopLeft;
        [SerializeField]
        private bool m_enableAutoSizing;
        [SerializeField]
        private TextWrappingModes m_textWrappingMode = TextWrappingModes.Normal;
        [SerializeField]
        private TextOverflowModes m_overflowMode;
        [SerializeField]
        private TMP_FontAsset m_font;
        [SerializeField]
        private Material m_fontSharedMaterial;
        [SerializeField]
        private FontStyles m_fontStyle;

        public string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public TextAlignmentOptions alignment
        {
            get => m_alignment;
            set => m_alignment = value;
        }

        /// <summary>
        /// The flag is only stored: layout always uses fontSize as set, whereas TextMeshPro with
        /// auto sizing changes the font size to fit the rect.
        /// </summary>
        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set => m_enableAutoSizing = value;
        }

        public TextWrappingModes textWrappingMode
        {
            get => m_textWrappingMode;
            set => m_textWrappingMode = value;
        }

        public TextOverflowModes overflowMode
        {
            get => m_overflowMode;
            set => m_overflowMode = value;
        }

        public TMP_FontAsset font
        {
            get => m_font;
            set => m_font = value;
        }

        public Material fontSharedMaterial
        {
            get => m_fontSharedMaterial;
            set => m_fontSharedMaterial = value;
        }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set => m_fontStyle = value;
        }

        public float preferredWidth
        {
            get
            {
                Layout(out _, out float width, out _);
                return width;
            }
        }

        public float preferredHeight => textInfo.lineCount * m_fontSize;

        public Bounds textBounds
        {
            get
            {
                Layout(out Bounds bounds, out _, out _);
                return bounds;
            }
        }

        // Worked out afresh from the current text on every read.
        public TMP_TextInfo textInfo
        {
            get
            {
                Layout(out _, out _, out TMP_TextInfo info);
                return info;
            }
        }

        // The layout is always current, so there is nothing to rebuild.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }

        public string GetParsedText() => Parse(out _);

        // The text without tags; space holds the room a <space=...> tag leaves before each character.
        private string Parse(out List<float> space)
        {
            var parsed = new StringBuilder();
            space = new List<float>();
            float pending = 0f;
            for (int i = 0; i < m_text.Length; i++)
            {
                int end = m_text[i] == '<' ? m_text.IndexOf('>', i + 1) : -1;
                string tag = end > i + 1 ? m_text.Substring(i + 1, end - i - 1) : null;
                // Any tag-like run that starts with a letter, '/' or '#' is dropped even if no
                // such tag exists; TextMeshPro shows tags it does not recognise as plain text.
                if (tag != null && tag.IndexOf('<') < 0 && (char.IsLetter(tag[0]) || tag[0] == '/' || tag[0] == '#'))
                {
                    if (tag.StartsWith("space=", System.StringComparison.Ordinal))
                    {
                        pending += Measure(tag.Substring(6));
                    }
                    i = end;
                    continue;
                }
                parsed.Append(m_text[i]);
                space.Add(pending);
                pending = 0f;
            }
            return parsed.ToString();
        }

        private float Measure(string value)
        {
            bool em = value.EndsWith("em", System.StringComparison.Ordinal);
            string number = em ? value.Substring(0, value.Length - 2) : value.TrimEnd('p', 'x');
            if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
            {
                return 0f;
            }
            return em ? amount * m_fontSize : amount;
        }

        private void Layout(out Bounds bounds, out float width, out TMP_TextInfo info)
        {
            string parsed = Parse(out List<float> space);
            float size = m_fontSize;
            var chars = new TMP_CharacterInfo[parsed.Length];
            var lineWidths = new List<float> { 0f };
            for (int i = 0; i < parsed.Length; i++)
            {
                int line = lineWidths.Count - 1;
                float x = lineWidths[line] + space[i];
                chars[i] = new TMP_CharacterInfo { lineNumber = line, bottomLeft = new Vector3(x, 0f, 0f) };
                if (parsed[i] == '\n')
                {
                    lineWidths[line] = x;
                    lineWidths.Add(0f);
                }
                else
                {
                    lineWidths[line] = x + CharWidth * size;
                }
            }
            int count = parsed.Length > 0 ? lineWidths.Count : 0;
            Rect r = rectTransform != null ? rectTransform.rect : default;
            int horizontal = (int)m_alignment & 0xFF;
            int vertical = (int)m_alignment & 0xFF00;
            float height = count * size;
            float top = vertical == 512 ? r.center.y + height * 0.5f : vertical == 1024 ? r.yMin + height : r.yMax;
            var lines = new TMP_LineInfo[count];
            var starts = new float[count];
            width = 0f;
            float left = float.MaxValue, right = float.MinValue;
            for (int l = 0; l < count; l++)
            {
                float w = lineWidths[l];
                starts[l] = horizontal == 2 ? r.center.x - w * 0.5f : horizontal == 4 ? r.xMax - w : r.xMin;
                float ascender = top - l * size;
                lines[l] = new TMP_LineInfo
                {
                    ascender = ascender,
                    baseline = ascender - Ascent * size,
                    descender = ascender - (Ascent + Descent) * size
                };
                width = Mathf.Max(width, w);
                if (w > 0f)
                {
                    left = Mathf.Min(left, starts[l]);
                    right = Mathf.Max(right, starts[l] + w);
                }
            }
            for (int i = 0; i < chars.Length; i++)
            {
                int l = chars[i].lineNumber;
                chars[i].bottomLeft = new Vector3(starts[l] + chars[i].bottomLeft.x, lines[l].descender, 0f);
            }
            bounds = right > left
                ? Bounds.FromMinMax(new Vector3(left, top - height, 0f), new Vector3(right, top, 0f))
                : default;
            info = new TMP_TextInfo { characterCount = chars.Length, characterInfo = chars, lineCount = count, lineInfo = lines };
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
