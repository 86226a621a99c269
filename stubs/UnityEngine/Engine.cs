// Stand-in for the Unity player's loop: the scene's objects, their messages (Awake, OnEnable,
// Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit), coroutines, Destroy at the
// end of the frame, Instantiate's cloning, and quitting. The player and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<(Object obj, float time)> s_destroyQueue = new List<(Object, float)>();
        static readonly List<Behaviour> s_pendingAwake = new List<Behaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static int s_loading;

        /// <summary>True once Application.Quit went through; the player then stops its loop.</summary>
        public static bool HasQuit { get; internal set; }
        internal static bool quitRequested;

        /// <summary>Forgets every object and every state, for a new run in the same process.</summary>
        public static void Reset()
        {
            foreach (var go in s_objects.ToList()) foreach (var c in go.components) c.destroyed = true;
            foreach (var go in s_objects) go.destroyed = true;
            s_objects.Clear(); s_destroyQueue.Clear(); s_pendingAwake.Clear();
            s_loading = 0; HasQuit = false; quitRequested = false;
            Application.ResetState(); Time.ResetState(); Input.ResetState(); Resources.ResetState();
            SceneManagement.SceneManager.ResetState();
            System.Threading.SynchronizationContext.SetSynchronizationContext(s_context);
        }

        /// <summary>
        /// Like Unity's, continuations posted to the main thread run at the next frame, and an
        /// exception thrown there (an async void method's) is logged.
        /// </summary>
        internal class MainThreadContext : System.Threading.SynchronizationContext
        {
            internal readonly System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)> queue = new System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)>();
            public override void Post(System.Threading.SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            internal void Run()
            {
                while (queue.TryDequeue(out var item))
                {
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
        internal static readonly MainThreadContext s_context = new MainThreadContext();

        /// <summary>
        /// Objects made between BeginLoad and EndLoad get Awake and OnEnable only at EndLoad, once
        /// their fields are set, as a scene or prefab loads in Unity.
        /// </summary>
        public static void BeginLoad() => s_loading++;
        public static void EndLoad()
        {
            if (--s_loading > 0) return;
            var pending = s_pendingAwake.ToList();
            s_pendingAwake.Clear();
            foreach (var b in pending)
                if (!b.destroyed && !b.gameObject.isPrefab && b.gameObject.activeInHierarchy) AwakeAndEnable(b);
        }

        /// <summary>Turns a hierarchy into a prefab: out of the scene, never awoken or updated.</summary>
        public static void MarkPrefab(GameObject root, bool prefab = true)
        {
            foreach (var t in root.transform.SelfAndDescendants())
            {
                t.gameObject.isPrefab = prefab;
                if (prefab) { s_objects.Remove(t.gameObject); s_pendingAwake.RemoveAll(b => b.gameObject == t.gameObject); }
                else if (!s_objects.Contains(t.gameObject)) s_objects.Add(t.gameObject);
            }
        }

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static IEnumerable<GameObject> SceneObjects() => s_objects.Where(g => !g.destroyed).ToList();
        internal static IEnumerable<Transform> Roots() => SceneObjects().Where(g => g.transform.parent == null).Select(g => g.transform);

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
                return SceneObjects().Where(g => includeInactive || g.activeInHierarchy);
            return SceneObjects().Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components).Where(c => !c.destroyed && type.IsInstanceOfType(c));
        }

        internal static void OnComponentAdded(Component c)
        {
            if (!(c is Behaviour b) || c.gameObject.isPrefab) return;
            if (s_loading > 0) { s_pendingAwake.Add(b); return; }
            if (c.gameObject.activeInHierarchy) AwakeAndEnable(b);
        }

        static void AwakeAndEnable(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            if (!b.destroyed && b.enabledValue && b.gameObject.activeInHierarchy && !b.onEnableCalled) Enable(b);
        }
        internal static void Enable(Behaviour b) { b.onEnableCalled = true; Send(b, "OnEnable"); }
        internal static void Disable(Behaviour b) { b.onEnableCalled = false; Send(b, "OnDisable"); }

        internal static void Activate(Transform t)
        {
            foreach (var b in t.GetComponentsInChildren<Behaviour>(false).ToList())
            {
                if (s_loading > 0 && !b.awoken) { if (!s_pendingAwake.Contains(b)) s_pendingAwake.Add(b); continue; }
                if (!b.awoken || (b.enabledValue && !b.onEnableCalled)) AwakeAndEnable(b);
            }
        }
        internal static void Deactivate(Behaviour b)
        {
            if (b is MonoBehaviour mb) foreach (var co in mb.coroutines.ToList()) co.Stop();
            if (b.onEnableCalled) Disable(b);
        }
        internal static void HierarchyChanged(Transform t, bool wasActive)
        {
            if (t.gameObject.isPrefab) return;
            bool now = t.gameObject.activeInHierarchy;
            if (now && !wasActive) Activate(t);
            else if (!now && wasActive)
                foreach (var b in t.GetComponentsInChildren<Behaviour>(true)) Deactivate(b);
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length == 0).FirstOrDefault();
            return s_methods[(type, name)] = m;
        }

        /// <summary>Calls a message; an exception is logged with its stack and the frame goes on.</summary>
        internal static void Send(Component c, string message)
        {
            var m = FindMethod(c.GetType(), message);
            if (m == null) return;
            try
            {
                var r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb && !c.destroyed) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, c); }
        }

        internal static void QueueDestroy(Object obj, float t) => s_destroyQueue.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyComponent(c, go.activeInHierarchy);
                go.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                s_objects.Remove(go);
            }
            else if (obj is Transform tr) DestroyNow(tr.gameObject);
            else if (obj is Component comp)
            {
                DestroyComponent(comp, comp.gameObject.activeInHierarchy);
                comp.gameObject.components.Remove(comp);
            }
            else obj.destroyed = true;
        }
        static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && !c.gameObject.isPrefab)
            {
                if (active && b.onEnableCalled) Deactivate(b);
                if (c is MonoBehaviour mb) foreach (var co in mb.coroutines.ToList()) co.Stop();
                if (b.awoken) Send(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        static IEnumerable<Behaviour> LiveBehaviours() =>
            s_objects.ToList().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.ToList()).OfType<Behaviour>();

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, end of frame, destroys, scene loads.</summary>
        public static void Frame(float deltaTime)
        {
            // A frame here sends no FixedUpdate and runs no physics step, unlike Unity, which
            // calls FixedUpdate on its fixed timestep within its frames.
            Time.Advance(deltaTime);
            s_context.Run();
            var live = LiveBehaviours().ToList();
            StartBehaviours(live);
            foreach (var b in live)
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Send(b, "Update");
            StepCoroutines(Coroutine.Phase.Update);
            // As in Unity, what was enabled during Update gets its Start within the same frame.
            StartBehaviours(LiveBehaviours().ToList());
            foreach (var b in live)
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            StepCoroutines(Coroutine.Phase.EndOfFrame);
            foreach (var d in s_destroyQueue.ToList())
                if (d.time <= Time.time) { s_destroyQueue.Remove(d); DestroyNow(d.obj); }
            SceneManagement.SceneManager.LoadPending();
            Input.EndFrame();
            if (quitRequested && !HasQuit) FinishQuit();
        }

        static void StartBehaviours(List<Behaviour> live)
        {
            foreach (var b in live)
                if (!b.destroyed && !b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
        }

        static void StepCoroutines(Coroutine.Phase phase)
        {
            foreach (var mb in s_objects.ToList().SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>())
                foreach (var co in mb.coroutines.ToList())
                    if (!mb.destroyed) co.Step(phase);
        }

        static void FinishQuit()
        {
            HasQuit = true;
            Application.RaiseQuitting();
        }

        /// <summary>As in Unity, OnApplicationQuit comes with every quit request, before wantsToQuit can cancel it.</summary>
        internal static void SendApplicationQuit()
        {
            foreach (var b in LiveBehaviours().ToList()) Send(b, "OnApplicationQuit");
        }

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] method of the assembly, as the player does after the first scene loads.</summary>
        public static void RunInitializeOnLoadMethods(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                    {
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    }
        }

        #region Instantiate
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position = null, Quaternion? rotation = null)
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType());
                CopyFields(so, copy, new Dictionary<object, object>());
                copy.name = so.name + "(Clone)";
                return copy;
            }
            var sourceGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            BeginLoad();
            try
            {
                var clone = CloneHierarchy(sourceGo.transform, map);
                clone.name = sourceGo.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);
                if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
                if (position.HasValue) clone.transform.position = position.Value;
                if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            }
            finally { EndLoad(); }
            return (Object)map[original];
        }

        static GameObject CloneHierarchy(Transform src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src is RectTransform);
            go.tag = src.gameObject.tag; go.layer = src.gameObject.layer;
            go.activeSelfValue = src.gameObject.activeSelf;
            map[src.gameObject] = go;
            map[src] = go.transform;
            go.transform.localPosition = src.localPosition; go.transform.localRotation = src.localRotation; go.transform.localScale = src.localScale;
            if (src is RectTransform rs && go.transform is RectTransform rd)
            {
                rd.anchorMin = rs.anchorMin; rd.anchorMax = rs.anchorMax; rd.pivot = rs.pivot; rd.sizeDelta = rs.sizeDelta;
            }
            foreach (var c in src.gameObject.components.Skip(1).Where(c => !c.destroyed))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType());
                copy.gameObjectValue = go;
                if (c is Behaviour b) ((Behaviour)copy).enabledValue = b.enabledValue;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.children)
            {
                var cc = CloneHierarchy(child, map);
                cc.transform.SetParent(go.transform, false);
            }
            foreach (var c in go.components.Skip(1)) OnComponentAdded(c);
            return go;
        }

        /// <summary>Unity's serialized fields: public or [SerializeField], not static, const or [NonSerialized].</summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && !f.IsNotSerialized)
                        yield return f;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            var type = src.GetType();
            // The engine's own components keep their state in properties, so all their fields are copied.
            var fields = type.Assembly == typeof(Engine).Assembly
                ? AllFields(type).Where(f => f.Name != nameof(Component.gameObjectValue) && f.DeclaringType != typeof(Object) && f.DeclaringType != typeof(Behaviour) && f.Name != "coroutines" && !f.IsInitOnly)
                : SerializedFields(type);
            foreach (var f in fields) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }
        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            // A delegate field is handed to the clone as the same delegate here, unlike Unity,
            // which does not serialize delegates, so Unity's clone keeps what its constructor and
            // field initializers set.
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Delegate) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            var type = v.GetType();
            if (v is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (v is Events.UnityEventBase ue) return ue.CloneFor(map);
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false))
            {
                if (type.IsValueType && type.Namespace == "UnityEngine") return v;
                var copy = type.IsValueType ? v : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                // Every instance field of a [Serializable] class is copied here, private and
                // non-serialized ones included, unlike Unity, which copies only its public and
                // [SerializeField] fields and leaves the rest at their initial values.
                foreach (var f in AllFields(type).Where(f => !f.IsStatic)) f.SetValue(copy, CopyValue(f.GetValue(v), map));
                return copy;
            }
            // An object of any other class stays shared between the original and the clone here,
            // unlike Unity, which does not serialize such a field, so Unity's clone holds the
            // value its field initializer gives.
            return v;
        }
        #endregion
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// A coroutine that yields this falls to the default case of Coroutine.Step and resumes at the
    /// Update phase of the next frame, unlike Unity, which resumes it after the next FixedUpdate.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _end;
        public WaitForSecondsRealtime(float time) { _end = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _end;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    /// <summary>A running coroutine: a stack of enumerators stepped after Update or at the end of the frame.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Start, Update, EndOfFrame }
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        internal string MethodName => Root?.GetType().Name.Split('>')[0].TrimStart('<');
        object _wait;
        float _waitUntil;
        int _yieldFrame;
        internal bool Done { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; Root = routine; _stack.Push(routine); }

        internal void Stop() { Done = true; _owner.coroutines.Remove(this); }

        internal void Step(Phase phase)
        {
            if (Done) return;
            switch (_wait)
            {
                case WaitForEndOfFrame _: if (phase != Phase.EndOfFrame) return; break;
                case WaitForSeconds _: if (phase != Phase.Update || Time.time < _waitUntil) return; break;
                case Coroutine c: if (phase != Phase.Update || !c.Done) return; break;
                default: if (phase != Phase.Start && (phase != Phase.Update || _yieldFrame == Time.frameCount)) return; break;
            }
            _wait = null;
            while (!Done)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, _owner); Stop(); return; }
                if (Done) return;
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                if (y is WaitForSeconds ws) _waitUntil = Time.time + ws.seconds;
                _wait = y;
                _yieldFrame = Time.frameCount;
                return;
            }
        }
    }
}
