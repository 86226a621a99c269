// Stand-in for the Unity engine's runtime services: Debug (to standard output), Time, Input (fed
// by the player's typed commands or a test), Application (data paths, quit with wantsToQuit),
// Resources, Random, Screen, Display, SystemInfo and the attributes the scripts carry.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static readonly object s_lock = new object();
        public static bool isDebugBuild => true;
        /// <summary>Every message also goes to this event, as in Unity.</summary>
        public static event Action<string, string, LogType> messageLogged;

        static void Write(LogType type, string text, string stack = "")
        {
            lock (s_lock) Console.Out.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
            messageLogged?.Invoke(text, stack, type);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString(), exception.StackTrace);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition, object message = null) { if (!condition) Write(LogType.Assert, message?.ToString() ?? "Assertion failed"); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
    }

    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Equals the current frame's delta here, with none of the smoothing over past frames that
        /// Unity applies.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeSinceLevelLoad => time - levelLoadTime;
        internal static float levelLoadTime;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Counts from when this class created its stopwatch, not from process start, and
        /// ResetState does not restart it, unlike the scaled and unscaled times.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;
        public static double timeAsDouble => time;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
        internal static void ResetState() { time = unscaledTime = deltaTime = unscaledDeltaTime = levelLoadTime = 0; frameCount = 0; timeScale = 1; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, float> s_held = new Dictionary<KeyCode, float>();
        static readonly Dictionary<string, (float value, float until)> s_axes = new Dictionary<string, (float, float)>();
        public static Vector3 mousePosition { get; set; }
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        /// <summary>
        /// Always empty here, while Unity gives the characters typed during the frame.
        /// </summary>
        public static string inputString => "";

        /// <summary>A key name as Unity writes it ("space", "left ctrl", "joystick button 7", "keypad plus", "quote") to its KeyCode.</summary>
        public static KeyCode ParseKey(string name)
        {
            string n = name.Replace(" ", "").Replace("ctrl", "control").ToLowerInvariant();
            if (n.Length == 1 && char.IsDigit(n[0])) n = "alpha" + n;
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                if (k.ToString().ToLowerInvariant() == n) return k;
            throw new ArgumentException($"Input Key named: {name} is unknown");
        }

        /// <summary>A key goes down for this frame and up on the next.</summary>
        public static void PressKey(KeyCode key) => HoldKey(key, 0f);
        /// <summary>A key goes down now and stays held for the given seconds.</summary>
        public static void HoldKey(KeyCode key, float seconds)
        {
            s_down.Add(key); s_held[key] = Time.time + seconds;
            // The typed joystick is the first one: its buttons count for any joystick and for joystick 1.
            if (key >= KeyCode.JoystickButton0 && key <= KeyCode.JoystickButton19) HoldKey(key + 20, seconds);
        }
        /// <summary>An axis keeps a value for the given seconds.</summary>
        public static void SetAxis(string axis, float value, float seconds) => s_axes[axis] = (value, Time.time + seconds);

        internal static void EndFrame()
        {
            s_down.Clear(); s_up.Clear();
            foreach (var k in s_held.Where(p => p.Value <= Time.time).Select(p => p.Key).ToList()) { s_held.Remove(k); s_up.Add(k); }
        }
        internal static void ResetState() { s_down.Clear(); s_up.Clear(); s_held.Clear(); s_axes.Clear(); }

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyDown(string name) => GetKeyDown(ParseKey(name));
        public static bool GetKey(KeyCode key) => s_held.ContainsKey(key);
        public static bool GetKey(string name) => GetKey(ParseKey(name));
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetKeyUp(string name) => GetKeyUp(ParseKey(name));
        /// <summary>
        /// Named buttons never read as pressed in this stub, and an unknown name gives false, where
        /// Unity throws an ArgumentException for a button not set up in its Input Manager.
        /// </summary>
        public static bool GetButtonDown(string name) => false;
        public static bool GetButton(string name) => false;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis never set, or whose time has run out, reads 0 here, and a set value applies at
        /// once with no smoothing, while Unity throws an ArgumentException for an axis name not set
        /// up in its Input Manager.
        /// </summary>
        public static float GetAxis(string axis) => s_axes.TryGetValue(axis, out var a) && Time.time < a.until ? a.value : 0f;
        /// <summary>
        /// Gives only -1, 0 or 1, the sign of GetAxis, while Unity's raw value for an analog axis
        /// can lie in between.
        /// </summary>
        public static float GetAxisRaw(string axis) => GetAxis(axis) == 0 ? 0 : Mathf.Sign(GetAxis(axis));
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11,
        JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17,
        JoystickButton18, JoystickButton19,
        Joystick1Button0 = 350, Joystick1Button1, Joystick1Button2, Joystick1Button3, Joystick1Button4, Joystick1Button5,
        Joystick1Button6, Joystick1Button7, Joystick1Button8, Joystick1Button9, Joystick1Button10, Joystick1Button11,
        Joystick1Button12, Joystick1Button13, Joystick1Button14, Joystick1Button15, Joystick1Button16, Joystick1Button17,
        Joystick1Button18, Joystick1Button19,
        Joystick2Button0 = 370, Joystick2Button1, Joystick2Button2, Joystick2Button3, Joystick2Button4, Joystick2Button5, Joystick2Button6, Joystick2Button7, Joystick2Button8, Joystick2Button9, Joystick2Button10, Joystick2Button11, Joystick2Button12, Joystick2Button13, Joystick2Button14, Joystick2Button15, Joystick2Button16, Joystick2Button17, Joystick2Button18, Joystick2Button19,
        Joystick3Button0 = 390, Joystick3Button1, Joystick3Button2, Joystick3Button3, Joystick3Button4, Joystick3Button5, Joystick3Button6, Joystick3Button7, Joystick3Button8, Joystick3Button9, Joystick3Button10, Joystick3Button11, Joystick3Button12, Joystick3Button13, Joystick3Button14, Joystick3Button15, Joystick3Button16, Joystick3Button17, Joystick3Button18, Joystick3Button19,
        Joystick4Button0 = 410, Joystick4Button1, Joystick4Button2, Joystick4Button3, Joystick4Button4, Joystick4Button5, Joystick4Button6, Joystick4Button7, Joystick4Button8, Joystick4Button9, Joystick4Button10, Joystick4Button11, Joystick4Button12, Joystick4Button13, Joystick4Button14, Joystick4Button15, Joystick4Button16, Joystick4Button17, Joystick4Button18, Joystick4Button19,
        Joystick5Button0 = 430, Joystick5Button1, Joystick5Button2, Joystick5Button3, Joystick5Button4, Joystick5Button5, Joystick5Button6, Joystick5Button7, Joystick5Button8, Joystick5Button9, Joystick5Button10, Joystick5Button11, Joystick5Button12, Joystick5Button13, Joystick5Button14, Joystick5Button15, Joystick5Button16, Joystick5Button17, Joystick5Button18, Joystick5Button19,
        Joystick6Button0 = 450, Joystick6Button1, Joystick6Button2, Joystick6Button3, Joystick6Button4, Joystick6Button5, Joystick6Button6, Joystick6Button7, Joystick6Button8, Joystick6Button9, Joystick6Button10, Joystick6Button11, Joystick6Button12, Joystick6Button13, Joystick6Button14, Joystick6Button15, Joystick6Button16, Joystick6Button17, Joystick6Button18, Joystick6Button19,
        Joystick7Button0 = 470, Joystick7Button1, Joystick7Button2, Joystick7Button3, Joystick7Button4, Joystick7Button5, Joystick7Button6, Joystick7Button7, Joystick7Button8, Joystick7Button9, Joystick7Button10, Joystick7Button11, Joystick7Button12, Joystick7Button13, Joystick7Button14, Joystick7Button15, Joystick7Button16, Joystick7Button17, Joystick7Button18, Joystick7Button19,
        Joystick8Button0 = 490, Joystick8Button1, Joystick8Button2, Joystick8Button3, Joystick8Button4, Joystick8Button5, Joystick8Button6, Joystick8Button7, Joystick8Button8, Joystick8Button9, Joystick8Button10, Joystick8Button11, Joystick8Button12, Joystick8Button13, Joystick8Button14, Joystick8Button15, Joystick8Button16, Joystick8Button17, Joystick8Button18, Joystick8Button19,
    }

    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        /// <summary>The player sets it to &lt;projectPath&gt;/Assets.</summary>
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// Sits beside the Assets folder in this stub, while Unity uses a per-user folder named by
        /// company and product.
        /// </summary>
        public static string persistentDataPath => Path.Combine(dataPath, "..", "PersistentData");
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static string productName { get; set; } = "SubjectiveVisualVertical";
        public static string companyName { get; set; } = "";
        public static string version { get; set; } = "1.0";
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        /// <summary>
        /// Fixed to the Linux player whatever system runs the program, where Unity reports the
        /// platform it actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        /// <summary>Asks every wantsToQuit handler; quits at the end of the frame only when all agree.</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (Engine.HasQuit || Engine.quitRequested) return;
            // A quit asked from another thread (a device's thread) goes through on the main thread.
            if (System.Threading.SynchronizationContext.Current != Engine.s_context) { Engine.s_context.Post(_ => Quit(exitCode), null); return; }
            Engine.SendApplicationQuit();
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    if (!handler()) return;
            Engine.quitRequested = true;
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void ResetState() { wantsToQuit = null; quitting = null; }
        /// <summary>
        /// Only logs the address here, while Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"OpenURL {url}");
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_registered = new Dictionary<string, Object>();

        /// <summary>The player registers the objects that Unity would find in a Resources folder.</summary>
        public static void Register(string path, Object obj) => s_registered[path] = obj;
        static readonly List<Object> s_loaded = new List<Object>();
        /// <summary>A new run forgets what was loaded: the old assets read as destroyed.</summary>
        internal static void ResetState()
        {
            foreach (var o in s_registered.Values.Concat(s_loaded)) o.destroyed = true;
            s_registered.Clear(); s_loaded.Clear();
        }

        /// <summary>
        /// A registered object, else a JSON file under Assets/Resources: a ScriptableObject filled
        /// with JsonUtility's rules, or a TextAsset.
        /// </summary>
        public static Object Load(string path, Type type)
        {
            if (s_registered.TryGetValue(path, out var obj))
                return type.IsInstanceOfType(obj) ? obj : null;
            string file = Path.Combine(Application.dataPath, "Resources", path + ".json");
            if (!File.Exists(file)) return null;
            string json = File.ReadAllText(file);
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(json, so);
                so.name = Path.GetFileName(path);
                s_loaded.Add(so);
                return so;
            }
            return type.IsAssignableFrom(typeof(TextAsset)) ? new TextAsset(json) { name = Path.GetFileName(path) } : null;
        }
        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        /// <summary>
        /// Does nothing and returns nothing here, while Unity's version returns an AsyncOperation
        /// and frees assets that are no longer referenced.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    public static class Random
    {
        static System.Random s_random = new System.Random();
        public static void InitState(int seed) => s_random = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
        /// <summary>
        /// Lies in [0, 1) here because NextDouble never returns 1, while Unity's range includes 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }

    public class Display
    {
        /// <summary>The player fills it from its -displays option.</summary>
        public static Display[] displays { get; set; } = { new Display() };
        public static Display main => displays[0];
        public bool active { get; private set; }
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
        public void Activate() => active = true;
        public void Activate(int width, int height, int refreshRate) => active = true;
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
        /// <summary>
        /// The machine name in this stub, unlike Unity, which gives an identifier derived from the
        /// hardware.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }

    public struct Plane
    {
        public Vector3 normal; public float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
        public Vector3 ClosestPointOnPlane(Vector3 point) => point - normal * GetDistanceToPoint(point);
    }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }

    #region Attributes
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = true)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field)] public class MultilineAttribute : Attribute { public MultilineAttribute(int lines = 3) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = true)] public class SpaceAttribute : Attribute { public SpaceAttribute(float height = 8) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    /// <summary>
    /// Has no effect in this stub because AddComponent never reads it, so a second copy of such a
    /// component gets added where Unity refuses it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
        public RequireComponent(Type a, Type b, Type c) { m_Type0 = a; m_Type1 = b; m_Type2 = c; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
    #endregion
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}
