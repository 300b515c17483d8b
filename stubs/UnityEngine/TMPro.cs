// Stand-in for the Unity engine (not the engine): TextMeshPro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_InputField). Draws nothing.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum VerticalAlignmentOptions
    {
        Top = 0x100, Middle = 0x200, Bottom = 0x400, Baseline = 0x800, Geometry = 0x1000, Capline = 0x2000,
    }

    /// <summary>A text label: keeps its text and look, and measures text with a simple glyph model.</summary>
    public class TMP_Text : MaskableGraphic
    {
        private string m_text = string.Empty;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? string.Empty; }
        }

        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;

        /// <summary>The colour's alpha.</summary>
        public float alpha
        {
            get { return color.a; }
            set { Color c = color; c.a = value; color = c; }
        }

        /// <summary>
        /// Size the text would take: a glyph is fontSize*0.6 wide (fontSize wide for CJK and other
        /// full-width characters), a line fontSize*1.2 high; rich-text tags take no room; lines wrap at
        /// width when width > 0 and break at '\n'. height is not a constraint.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            if (string.IsNullOrEmpty(text)) return new Vector2(0f, 0f);
            string plain = richText ? StripTags(text) : text;
            float maxLine = 0f, line = 0f;
            int lines = 1;
            foreach (char ch in plain)
            {
                if (ch == '\r') continue;
                if (ch == '\n')
                {
                    maxLine = Math.Max(maxLine, line);
                    line = 0f;
                    lines++;
                    continue;
                }
                float w = GlyphWidth(ch);
                if (width > 0f && line > 0f && line + w > width)
                {
                    maxLine = Math.Max(maxLine, line);
                    line = 0f;
                    lines++;
                }
                line += w;
            }
            maxLine = Math.Max(maxLine, line);
            return new Vector2(maxLine, lines * fontSize * 1.2f);
        }

        private float GlyphWidth(char ch)
        {
            bool wide = ch >= 0x1100 && (ch <= 0x115F || (ch >= 0x2E80 && ch <= 0xA4CF) || (ch >= 0xAC00 && ch <= 0xD7A3)
                                         || (ch >= 0xF900 && ch <= 0xFAFF) || (ch >= 0xFE30 && ch <= 0xFE4F) || (ch >= 0xFF00 && ch <= 0xFF60)
                                         || (ch >= 0xFFE0 && ch <= 0xFFE6));
            return fontSize * (wide ? 1f : 0.6f);
        }

        private static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i + 1);
                    if (end > i + 1) { i = end + 1; continue; }
                }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>World-space text (a mesh renderer in Unity).</summary>
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
    }

    /// <summary>
    /// A text field. Host hook (not Unity API): AppendInput(char)/AppendInput(string) type as a keyboard
    /// would: each character goes through onValidateInput(text, caretPosition, c) ('\0' drops it) and
    /// characterLimit (0 = none), is inserted at the caret, and fires onValueChanged. The label
    /// (textComponent) shows the text, masked with '*' for ContentType.Password; the placeholder is
    /// enabled only while the text is empty.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom,
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;
        private int m_CaretPosition;
        private OnValidateInput m_OnValidateInput;
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        private ContentType m_ContentType = ContentType.Standard;

        public TMP_Text textComponent;
        public Graphic placeholder;
        public int characterLimit;

        public OnValidateInput onValidateInput
        {
            get { return m_OnValidateInput; }
            set { m_OnValidateInput = value; }
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public ContentType contentType
        {
            get { return m_ContentType; }
            set { m_ContentType = value; }
        }

        public int caretPosition
        {
            get { return Math.Min(m_CaretPosition, m_Text.Length); }
            set { m_CaretPosition = Math.Max(0, Math.Min(value, m_Text.Length)); }
        }

        /// <summary>As Unity's SetText: '\0', '\n' and '\t' removed, each character validated, cut to characterLimit; the caret goes to the end.</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                string v = (value ?? string.Empty).Replace("\0", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty);
                if (v == m_Text) return;
                if (m_OnValidateInput != null)
                {
                    StringBuilder sb = new StringBuilder();
                    int n = characterLimit > 0 ? Math.Min(characterLimit, v.Length) : v.Length;
                    for (int i = 0; i < n; i++)
                    {
                        char c = m_OnValidateInput(sb.ToString(), sb.Length, v[i]);
                        if (c != '\0') sb.Append(c);
                    }
                    v = sb.ToString();
                }
                else if (characterLimit > 0 && v.Length > characterLimit)
                {
                    v = v.Substring(0, characterLimit);
                }
                m_Text = v;
                m_CaretPosition = m_Text.Length;
                SendOnValueChangedAndUpdateLabel();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_CaretPosition = m_Text.Length;
        }

        public void ForceLabelUpdate()
        {
            UpdateLabel();
        }

        /// <summary>Host hook: types one character. Returns false when nothing was inserted
        /// (field inactive or not interactable, rejected by onValidateInput, control character, or at characterLimit).</summary>
        public bool AppendInput(char c)
        {
            if (!IsActive() || !IsInteractable()) return false;
            if (c == '\0' || c == '\n' || c == '\r' || c == '\t' || char.IsControl(c)) return false;
            int at = caretPosition;
            if (m_OnValidateInput != null) c = m_OnValidateInput(m_Text, at, c);
            if (c == '\0') return false;
            if (characterLimit > 0 && m_Text.Length >= characterLimit) return false;
            m_Text = m_Text.Insert(at, c.ToString());
            m_CaretPosition = at + 1;
            SendOnValueChangedAndUpdateLabel();
            return true;
        }

        /// <summary>Host hook: types each character of s through AppendInput(char); returns how many were inserted.</summary>
        public int AppendInput(string s)
        {
            int n = 0;
            if (s == null) return 0;
            foreach (char c in s) if (AppendInput(c)) n++;
            return n;
        }

        private void SendOnValueChangedAndUpdateLabel()
        {
            m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        private void UpdateLabel()
        {
            if (textComponent != null)
                textComponent.text = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin
                    ? new string('*', m_Text.Length)
                    : m_Text;
            if (placeholder != null)
                placeholder.enabled = m_Text.Length == 0;
        }
    }
}
