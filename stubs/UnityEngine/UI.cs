// Stand-in for the Unity engine's UI (UnityEngine.UI, .Events, .EventSystems and the
// UI Extensions' UILineRenderer): components that keep their values and fire their events as
// Unity's do; nothing is drawn. AddPersistentListener stands for the inspector's event wiring.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        class PersistentCall { public Object target; public MethodInfo method; public object argument; }
        readonly List<PersistentCall> _persistent = new List<PersistentCall>();
        protected readonly List<Delegate> _listeners = new List<Delegate>();

        /// <summary>A call set in the inspector: kept by Instantiate, its target pointed at the clone.</summary>
        public void AddPersistentListener(Object target, string methodName, object argument = null)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == methodName && m.GetParameters().Length <= 1 && (argument == null || m.GetParameters().Length == 1));
            _persistent.Add(new PersistentCall { target = target, method = method, argument = argument });
        }
        public int GetPersistentEventCount() => _persistent.Count;
        public void RemoveAllListeners() => _listeners.Clear();

        internal UnityEventBase CloneFor(Dictionary<object, object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            foreach (var p in _persistent)
                copy._persistent.Add(new PersistentCall
                {
                    target = map.TryGetValue(p.target, out var t) ? (Object)t : p.target,
                    method = p.method,
                    argument = p.argument is Object o && map.TryGetValue(o, out var a) ? a : p.argument,
                });
            return copy;
        }

        protected void InvokeAll(object[] args)
        {
            foreach (var p in _persistent.ToList())
            {
                if (!p.target) continue;
                var ps = p.method.GetParameters();
                try { p.method.Invoke(p.target, ps.Length == 0 ? null : new[] { p.argument ?? (args.Length > 0 ? args[0] : null) }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            foreach (var d in _listeners.ToList()) d.DynamicInvoke(args);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() => InvokeAll(Array.Empty<object>());
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => _listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(new object[] { arg0, arg1 });
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => _listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(new object[] { arg0, arg1, arg2 });
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }
    public class EventSystem : UIBehaviour { public static EventSystem current => FindObjectOfType<EventSystem>(); }
    public class BaseInputModule : UIBehaviour { }
    [RequireComponent(typeof(EventSystem))]
    public class StandaloneInputModule : BaseInputModule { }
    public class BaseEventData { public BaseEventData(EventSystem eventSystem) { } }
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
    }
    public class MaskableGraphic : Graphic { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor alignment { get; set; }
        /// <summary>The text's lines times its line height (no glyph layout).</summary>
        public float preferredHeight => (text ?? "").Split('\n').Length * fontSize * 1.15f * lineSpacing;
        /// <summary>
        /// Width is the longest line's character count × fontSize × 0.55, so "abc" at size 14 gives
        /// 23.1. The height above counts lines × fontSize × 1.15 × lineSpacing. This stub reads no
        /// font, unlike Unity, which measures the glyphs.
        /// </summary>
        public float preferredWidth => (text ?? "").Split('\n').Max(l => l.Length) * fontSize * 0.55f;
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings { fontSize = fontSize, lineSpacing = lineSpacing, generationExtents = extents };
    }

    public struct TextGenerationSettings { public int fontSize; public float lineSpacing; public Vector2 generationExtents; }

    /// <summary>The height of a text's lines (no glyph layout), as Text.preferredHeight gives it.</summary>
    public class TextGenerator
    {
        public float GetPreferredHeight(string str, TextGenerationSettings settings) => (str ?? "").Split('\n').Length * settings.fontSize * 1.15f * settings.lineSpacing;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// Empty in this stub, unlike Unity, where Select makes this the event system's selected
        /// object.
        /// </summary>
        public virtual void Select() { }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ToggleGroup : UIBehaviour { public bool allowSwitchOff { get; set; } }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;
        public ToggleGroup group { get; set; }
        [SerializeField] bool m_IsOn;
        /// <summary>Fires onValueChanged only on a change.</summary>
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                // This stub never reads allowSwitchOff, so setting isOn false on the group's only
                // toggle that is on turns it off. Unity keeps that toggle on when the group does
                // not allow switching off.
                if (m_IsOn == value) return;
                m_IsOn = value;
                // A toggle turned on in a group turns the group's other toggles off.
                if (value && group)
                    foreach (var other in FindObjectsOfType<Toggle>(true).Where(t => t != this && t.group == group)) other.isOn = false;
                onValueChanged.Invoke(value);
            }
        }
        /// <summary>
        /// Only the field changes here. In Unity, setting a grouped toggle on this way still turns
        /// the group's other toggles off, without firing their events.
        /// </summary>
        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        /// <summary>Clamped to the bounds, rounded with wholeNumbers; fires onValueChanged only on a change.</summary>
        public float value { get => m_Value; set => Set(value, true); }
        public float normalizedValue { get => Mathf.InverseLerp(minValue, maxValue, value); set => this.value = Mathf.Lerp(minValue, maxValue, value); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public ContentType contentType { get; set; }
        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        /// <summary>
        /// Only stored: the text setter neither cuts nor checks its input against this limit or
        /// contentType, unlike Unity, which cuts text longer than a positive limit.
        /// </summary>
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        /// <summary>
        /// Always false in this stub, and ActivateInputField below does nothing, unlike Unity,
        /// where activating the field gives it focus.
        /// </summary>
        public bool isFocused => false;
        [SerializeField] string m_Text = "";
        /// <summary>Fires onValueChanged only on a change.</summary>
        public string text { get => m_Text; set { value ??= ""; if (m_Text == value) return; m_Text = value; if (textComponent) textComponent.text = value; onValueChanged.Invoke(value); } }
        public void SetTextWithoutNotify(string input) => m_Text = input ?? "";
        public void ActivateInputField() { }
        public void DeactivateInputField() { }
    }

    public class Dropdown : Selectable
    {
        [Serializable] public class OptionData { public string text; public Sprite image; public OptionData() { } public OptionData(string text) { this.text = text; } }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new List<OptionData>();
        public Text captionText;
        [SerializeField] int m_Value;
        /// <summary>Clamped to the options; fires onValueChanged only on a change.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                int v = Mathf.Clamp(value, 0, Math.Max(0, options.Count - 1));
                if (v == m_Value) return;
                m_Value = v; RefreshShownValue(); onValueChanged.Invoke(v);
            }
        }
        /// <summary>
        /// Unlike the value setter and Unity's method, this does not clamp the input. An index past
        /// the options is kept, and RefreshShownValue then shows an empty caption for it.
        /// </summary>
        public void SetValueWithoutNotify(int input) { m_Value = input; RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }
        public void AddOptions(List<string> list) { options.AddRange(list.Select(t => new OptionData(t))); RefreshShownValue(); }
        public void RefreshShownValue() { if (captionText) captionText.text = options.Count > m_Value ? options[m_Value].text : ""; }
    }

    public class LayoutGroup : UIBehaviour { }
    public class GridLayoutGroup : LayoutGroup { }
}

namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : MaskableGraphic
    {
        public Vector2[] Points { get; set; } = Array.Empty<Vector2>();
        public float LineThickness { get; set; } = 2f;
        public bool RelativeSize { get; set; }
    }
}
