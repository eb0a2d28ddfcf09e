/*
 * Stand-in for Unity's UI and TextMeshPro (UnityEngine.UI, TMPro): buttons with click events,
 * images, texts and an input field whose edits raise onValueChanged. Nothing is drawn.
 */
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 18f;
        public float fontSizeMax { get; set; }
        public float fontSizeMin { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        private string _text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                onValueChanged.Invoke(_text);
            }
        }

        /// <summary>
        /// Focus is set at once in this stub. TextMeshPro's ActivateInputField only requests focus,
        /// and isFocused turns true on a later update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }
}
