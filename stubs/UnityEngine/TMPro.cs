// Stand-in for Unity (TextMeshPro): the TMPro text types.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }

    public static class ShaderUtilities
    {
        public static int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
    }

    // Lays nothing out: the preferred size is half the font size a character and 1.2 of it a line.
    public abstract class TMP_Text : MaskableGraphic
    {
        private Material ownMaterial;

        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public float characterSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Vector4 margin { get; set; }

        public Material fontMaterial
        {
            get => ownMaterial ??= fontSharedMaterial == null ? null : new Material(fontSharedMaterial);
            set => ownMaterial = value;
        }

        public float preferredWidth => GetPreferredValues(text).x;
        public float preferredHeight => GetPreferredValues(text).y;

        // The text's box, centred in its rect.
        public Bounds textBounds => new(rectTransform != null ? rectTransform.rect.center : Vector2.zero, GetPreferredValues(text));

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        // "{0}" or "{0:2}" (two decimals) takes the value.
        public void SetText(string sourceText, float arg0)
        {
            text = System.Text.RegularExpressions.Regex.Replace(sourceText, @"\{0(?::(\d+))?\}",
                m => arg0.ToString("F" + (m.Groups[1].Success ? m.Groups[1].Value : "0"), System.Globalization.CultureInfo.InvariantCulture));
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string[] lines = (text ?? "").Split('\n');
            float perChar = fontSize * 0.5f;
            float longest = lines.Max(l => l.Length) * perChar;
            int wrapped = lines.Sum(l => width > 0f && !float.IsInfinity(width) ? Math.Max(1, Mathf.CeilToInt(l.Length * perChar / width)) : 1);
            return new Vector2(float.IsInfinity(width) ? longest : Math.Min(longest, width), wrapped * fontSize * 1.2f);
        }

        /// <summary>
        /// Does nothing in this stub, whereas TextMesh Pro recalculates the text's mesh padding
        /// from its material here.
        /// </summary>
        public void UpdateMeshPadding()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string value = "";

        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool richText { get; set; } = true;
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool wasCanceled { get; private set; }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public string text
        {
            get => value;
            set
            {
                if (this.value == (value ?? "")) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(this.value);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            if (textComponent != null) textComponent.text = value;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (isFocused) EventSystem.current.SetSelectedGameObject(null);
            onEndEdit.Invoke(value);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
        }

        public List<OptionData> options { get; set; } = new();
        public int value { get; set; }

        /// <summary>
        /// Does nothing in this stub; TMP_Dropdown updates its caption to show the selected option
        /// when this is called.
        /// </summary>
        public void RefreshShownValue()
        {
        }
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514,
        MidlineLeft = 4097,
        BottomLeft = 1025,
        Bottom = 1026
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Italic = 2
    }
}
