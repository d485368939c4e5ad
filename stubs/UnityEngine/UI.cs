// Stand-in for Unity's uGUI (UnityEngine.UI), TextMeshPro (TMPro), RectTransform and SceneManagement:
// plain holders of the values the code sets and reads.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded => true;
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static Scene s_active = new Scene { name = "main", buildIndex = 0 };
        /// <summary>Stand-in only: the host names the running scene; sceneLoaded listeners are told.</summary>
        public static void SetActiveSceneName(string name)
        {
            s_active = new Scene { name = name, buildIndex = s_active.buildIndex + 1 };
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
        public static Scene GetActiveScene() => s_active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
    }

    public enum LoadSceneMode { Single, Additive }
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
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        /// <summary>Stand-in: focus is held as a plain value (set by ActivateInputField / the host).</summary>
        public bool isFocused { get; set; }
        public TMP_Text textComponent { get; set; }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { isFocused = false; }
    }
}
