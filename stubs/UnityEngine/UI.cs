// Stand-in for Unity's uGUI (UnityEngine.UI), TextMeshPro (TMPro), RectTransform and SceneManagement:
// plain holders of the values the code sets and reads.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public class Image : Graphic { }
}

namespace UnityEngine.SceneManagement
{
    // Only the namespace is named by the code (an out-of-build file imports it).
    public struct Scene
    {
        public string name { get; internal set; }
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        /// <summary>Stand-in: focus is held as a plain value (set by the game stand-in or the host).</summary>
        public bool isFocused { get; set; }
    }
}
