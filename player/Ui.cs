// Builders for the objects that the missing scene and prefab assets would hold: plain objects
// with their components and fields set, as the inspector would set them.
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Player
{
    public static class Ui
    {
        /// <summary>
        /// Every object gets a RectTransform, so it fits under a UI parent.
        /// </summary>
        public static GameObject Go(string name, Transform parent = null, bool active = true)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            // False keeps the local position, rotation and scale as made, rather than keeping the
            // world placement.
            if (parent != null) go.transform.SetParent(parent, false);
            go.SetActive(active);
            return go;
        }
        public static T Add<T>(string name, Transform parent = null) where T : Component => Go(name, parent).AddComponent<T>();

        /// <summary>Sets a private [SerializeField] field, as the inspector does.</summary>
        public static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

        public static Text Text(string name, Transform parent, string text = "")
        {
            var t = Add<Text>(name, parent);
            t.text = text;
            return t;
        }
        public static Image Image(string name, Transform parent) => Add<Image>(name, parent);

        public static Button Button(string name, Transform parent, UnityAction onClick = null)
        {
            var b = Add<Button>(name, parent);
            // The label is a child named "Text" that shows the button's name.
            Text("Text", b.transform, name);
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }
        public static Button Button(string name, Transform parent, Object target, string method, object argument = null)
        {
            var b = Button(name, parent);
            b.onClick.AddPersistentListener(target, method, argument);
            return b;
        }

        public static Toggle Toggle(string name, Transform parent, bool isOn = false)
        {
            var t = Add<Toggle>(name, parent);
            // Without notify, so setting the start state fires no onValueChanged listener.
            t.SetIsOnWithoutNotify(isOn);
            return t;
        }

        public static Slider Slider(string name, Transform parent, float min, float max, float value, bool wholeNumbers = false)
        {
            var s = Add<Slider>(name, parent);
            // The range goes in first, since a Slider clamps its value to the current range: 50
            // set against the default 0 to 1 would become 1.
            s.minValue = min; s.maxValue = max; s.wholeNumbers = wholeNumbers;
            s.SetValueWithoutNotify(value);
            return s;
        }

        public static InputField Field(string name, Transform parent, string text = "")
        {
            var f = Add<InputField>(name, parent);
            f.SetTextWithoutNotify(text);
            return f;
        }

        /// <summary>A SliderBlock: the block, its slider and its value label.</summary>
        public static SliderBlock SliderBlock(string name, Transform parent, float min, float max, float value, bool wholeNumbers = false, string format = "F0")
        {
            var block = Add<SliderBlock>(name, parent);
            // Outside Engine.BeginLoad and EndLoad, the block has already had Awake and OnEnable
            // before these fields are set.
            block.slider = Slider("Slider", block.transform, min, max, value, wholeNumbers);
            block.value = Text("Value", block.transform);
            block.format = format;
            return block;
        }

        /// <summary>A SliderBlock_InputField: the field's end of edit sets the slider, as wired in the scene.</summary>
        public static SliderBlock_InputField SliderBlockField(string name, Transform parent, float min, float max, float value, string format = "F1")
        {
            var block = Add<SliderBlock_InputField>(name, parent);
            block.slider = Slider("Slider", block.transform, min, max, value);
            block.value = Field("Value", block.transform);
            // The method goes by name, so nameof keeps it in step with a rename.
            block.value.onEndEdit.AddPersistentListener(block, nameof(SliderBlock_InputField.SetValueFromInputField));
            block.format = format;
            return block;
        }
    }
}
