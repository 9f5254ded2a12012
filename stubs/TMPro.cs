// Stand-in for TextMeshPro (TMPro): text components are plain holders; setting an input field's text
// fires onValueChanged when it changes, as in Unity.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "Default" };
    }

    public class TMP_Text : Graphic
    {
        [SerializeField] private string content = "";
        public TMP_FontAsset font;
        public float fontSize = 36;
        public TextAlignmentOptions alignment;

        /// <summary>
        /// Setting text here only stores the string; nothing is laid out or drawn, unlike
        /// TextMeshPro, which rebuilds its mesh.
        /// </summary>
        public string text { get => content; set => content = value; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string content = "";
        public OnChangeEvent onValueChanged { get; } = new();

        public string text
        {
            get => content;
            set
            {
                if (value == content) return;
                content = value ?? "";
                onValueChanged.Invoke(content);
            }
        }
    }
}
