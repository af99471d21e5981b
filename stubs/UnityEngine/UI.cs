// Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (TMPro): text components whose text
// setters, SetText, SetCharArray and OnEnable are real methods that Harmony can hook, and the
// Image, Selectable, Button, Toggle, Slider and InputField controls the plug-in reads.
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        private string _text = "";

        public virtual string text
        {
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnEnable() { }
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public bool IsInteractable() { return interactable; }
    }

    public class Button : Selectable { }

    public class Toggle : Selectable
    {
        public bool isOn { get; set; }
    }

    public class Slider : Selectable
    {
        public float value { get; set; }
    }

    // Takes typed text and Backspace while it is focused: selected in the event system and activated.
    public class InputField : Selectable
    {
        private bool _active;

        public string text { get; set; } = "";
        public int caretPosition { get; private set; }

        public bool isFocused
        {
            get { return _active && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject; }
        }

        public void ActivateInputField() { _active = true; }
        public void DeactivateInputField() { _active = false; }
        public void MoveTextEnd(bool shift) { caretPosition = text.Length; }

        // Backspace deletes the last character while the field is focused.
        private void Update()
        {
            if (isFocused && Input.GetKeyDown(KeyCode.Backspace) && text.Length > 0) text = text.Substring(0, text.Length - 1);
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : MonoBehaviour
    {
        private string _text = "";

        public virtual string text
        {
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText) { _text = sourceText; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCharArray(char[] sourceText) { _text = new string(sourceText); }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnEnable() { }
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnEnable() { }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            currentSelectedGameObject?.GetComponent<UI.InputField>()?.DeactivateInputField();
            currentSelectedGameObject = selected;
        }

        private void Awake() { current = this; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    // Loading a scene here only announces it: the host builds the scene's objects itself.
    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
