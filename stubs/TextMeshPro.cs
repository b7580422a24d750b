// Stand-in for TextMeshPro (TMPro), Unity's text package, which can't run here: the members that
// the plugin and the AdminHammer stand-in use. Text is kept, not drawn.
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Right, Center, TopLeft }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : Component
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public int maxVisibleLines { get; set; }
        public float lineSpacing { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class TMP_InputField : Component
    {
        // One field at a time has the focus, as with Unity's event system.
        private static TMP_InputField _focused;
        private string _text = "";

        public int characterLimit { get; set; }
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onSubmit { get; } = new UnityEvent<string>();
        public bool isFocused => _focused == this;

        /// <summary>Cut to characterLimit; a change runs the value-changed listeners.</summary>
        public string text
        {
            get => _text;
            set
            {
                value = value ?? "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == _text) return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField() { _focused = this; }
        public void DeactivateInputField() { if (_focused == this) _focused = null; }
    }
}
