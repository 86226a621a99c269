/*
 * Tests for utility code: StateMachine transitions and the order of Enter, Process, Exit and
 * OnNextStep, EnumParser fallbacks and warnings, UnblockingInput key edges, both singleton bases
 * and DontDestroyOnLoad over scene loads, GPSynchronizer, colour helpers and events, and
 * FindDeepChild. Most tests begin with Clean, which resets the engine, registers an empty scene
 * named "next" to load into, and clears the static call list and Support.Log. Object lifetime
 * across scenes is checked by loading "next" and running one Engine.Frame, after which destroyed
 * objects convert to false.
 */
using System.Collections.Generic;
using System.Linq;
using Solvira;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Solvira.Utility;
using Solvira.Utility.Inputs;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// Records each callback as "name.Method" in the static Calls list. Process returns Next,
        /// or the state itself when Next is null, so staying put is the default.
        /// </summary>
        class Step : StateMachine.State
        {
            public static readonly List<string> Calls = new List<string>();
            readonly string _name;
            readonly int _id;
            public StateMachine.State Next;
            public Step(string name, int id) { _name = name; _id = id; }
            public override void Enter() => Calls.Add(_name + ".Enter");
            public override StateMachine.State Process() { Calls.Add(_name + ".Process"); return Next ?? this; }
            public override void Exit() => Calls.Add(_name + ".Exit");
            public override void OnNextStep() => Calls.Add(_name + ".OnNextStep");
            public override int GetStateID() => _id;
        }

        /// <summary>
        /// Spaced leaves gaps between its values and Small is backed by byte, so the parser is
        /// tested beyond plain zero-based int enums.
        /// </summary>
        public enum Spaced { Low = 1, High = 4 }
        public enum Small : byte { Low, High }

        /// <summary>
        /// Empty subclasses give these tests their own generic instances, so the static Instance is
        /// not shared with singletons elsewhere.
        /// </summary>
        class Persistent : PersistentSingleton<Persistent> { }
        class Scoped : Singleton<Scoped> { }

        static void Clean()
        {
            Engine.Reset();
            SceneManager.RegisterScene("next", () => { });
            Step.Calls.Clear();
            lock (Support.Log) Support.Log.Clear();
        }

        /// <summary>
        /// Runs a(2), then b(4), then Quit(7). In each change the old state exits, the new one
        /// enters, then the old one gets OnNextStep. Quit is not a Step, so it records nothing.
        /// </summary>
        [Fact]
        public void StateMachineRunsItsStatesThenQuits()
        {
            Clean();
            var b = new Step("b", 4) { Next = new StateMachine.Quit(7) };
            var machine = new StateMachine(new Step("a", 2) { Next = b });
            machine.Process();
            Assert.Equal(4, machine.GetStateID());
            machine.Process();
            Assert.Equal(7, machine.GetStateID());
            // A third Process finds the machine stopped and keeps ID 7. The quit itself happens on
            // the next Engine.Frame, which logs APPLICATION.QUIT.
            machine.Process();
            Assert.False(machine.IsRunning());
            Assert.Equal(7, machine.GetStateID());
            Engine.Frame(0.02f);
            Assert.True(Engine.HasQuit);
            Assert.Contains("APPLICATION.QUIT", Support.Log);
            Assert.Equal("a.Enter a.Process a.Exit b.Enter a.OnNextStep b.Process b.Exit b.OnNextStep", string.Join(" ", Step.Calls));
        }

        /// <summary>A state staying keeps its calls to Process; the same class anew is left and entered; null or Stop ends the machine.</summary>
        [Theory]
        [InlineData("self", "a.Enter a.Process", 2, true)]
        [InlineData("twin", "a.Enter a.Process a.Exit a.Enter a.OnNextStep", 2, true)]
        [InlineData("stop", "a.Enter a.Process a.Exit a.OnNextStep", 1, true)]
        [InlineData("force", "a.Enter a.Exit a.OnNextStep", 2, false)]
        public void StateMachineTransitions(string next, string calls, int id, bool running)
        {
            Clean();
            var a = new Step("a", 2);
            // Leaving Next null makes Process return a itself, which is the "self" row.
            a.Next = next == "twin" ? new Step("a", 2) : next == "stop" ? new StateMachine.Stop(1) : null;
            var machine = new StateMachine(a);
            // ForceState leaves a without calling Process. It ends the machine, still reporting ID
            // 2.
            if (next == "force") machine.ForceState(); else machine.Process();
            Assert.Equal((calls, id, running), (string.Join(" ", Step.Calls), machine.GetStateID(), machine.IsRunning()));
            // A second Process changes no ID in any row and never quits the application.
            machine.Process();
            Assert.Equal(id, machine.GetStateID());
            Assert.False(Engine.HasQuit);
            Assert.False(new StateMachine().IsRunning());
        }

        /// <summary>
        /// Index 0 gives DMY and 2 gives YMD. Out-of-range indices 3 and -1 fall back to MDY with a
        /// warning. "ymd" matches regardless of case and without a warning. Partial or longer names
        /// such as "YM", "m" and "ymd-iso" resolve with a warning. "iso" and the empty string fall
        /// back with one.
        /// </summary>
        [Theory]
        [InlineData(0, null, DateFormat.DMY, false)]
        [InlineData(2, null, DateFormat.YMD, false)]
        [InlineData(3, null, DateFormat.MDY, true)]
        [InlineData(-1, null, DateFormat.MDY, true)]
        [InlineData(0, "ymd", DateFormat.YMD, false)]
        [InlineData(0, "YM", DateFormat.YMD, true)]
        [InlineData(0, "m", DateFormat.DMY, true)]
        [InlineData(0, "ymd-iso", DateFormat.YMD, true)]
        [InlineData(0, "iso", DateFormat.MDY, true)]
        [InlineData(0, "", DateFormat.MDY, true)]
        public void EnumParsedByIndexAndByName(int index, string name, DateFormat expected, bool warns)
        {
            Clean();
            Assert.Equal(expected, name == null ? EnumParser.Parse(index, DateFormat.MDY) : EnumParser.Parse(name, DateFormat.MDY));
            // A warning is any log line starting with "[EnumParser]".
            Assert.Equal(warns, Support.Log.Any(l => l.StartsWith("[EnumParser]")));
        }

        /// <summary>Near names match on enums whose values leave gaps or that are not ints.</summary>
        [Fact]
        public void EnumParsedByNearNameOfAnyEnum()
        {
            Clean();
            Assert.Equal(Spaced.High, EnumParser.Parse("hig", Spaced.Low));
            Assert.Equal(Small.High, EnumParser.Parse("hig", Small.Low));
            // By index, Small value 1 is High.
            Assert.Equal(Small.High, EnumParser.Parse(1, Small.Low));
        }

        /// <summary>A key held for two frames: down, held, up, then nothing; each KeyCode is polled.</summary>
        [Theory]
        [InlineData(KeyCode.Space)]
        [InlineData(KeyCode.Keypad5)]
        [InlineData(KeyCode.JoystickButton7)]
        [InlineData(KeyCode.Joystick1Button19)]
        public void KeyDownHeldAndUpOverFrames(KeyCode key)
        {
            Clean();
            var input = new UnblockingInput();
            // One frame runs first, so the hold starts on a fresh frame.
            Engine.Frame(0.02f);
            // 0.03 s spans two 0.02 s frames. Down and held show on the first, held only on the
            // second, up on the third, and nothing on the fourth.
            Input.HoldKey(key, 0.03f);
            var seen = new List<string>();
            for (int frame = 0; frame < 4; frame++)
            {
                seen.Add($"{input.GetKeyDown(key)} {input.GetKey(key)} {input.GetKeyUp(key)}");
                Engine.Frame(0.02f);
            }
            Assert.Equal("True True False|False True False|False False True|False False False", string.Join("|", seen));
        }

        [Fact]
        public void PersistentSingletonOutlivesScenesAndDestroysItsDuplicates()
        {
            Clean();
            // The first instance is created inside a load. Instance is set at once and nothing is
            // logged.
            Engine.BeginLoad();
            var first = new GameObject("first", typeof(Persistent)).GetComponent<Persistent>();
            Assert.Same(first, Persistent.Instance);
            Engine.EndLoad();
            Assert.Empty(Support.Log);
            Assert.False(first.DuplicatedSingleton);
            var twin = new GameObject("twin", typeof(Persistent)).GetComponent<Persistent>();
            Assert.True(twin.DuplicatedSingleton);
            Assert.Contains("Duplication of a PersistantSingleton, this is not allowed.", Support.Log);
            // The scene change destroys the flagged twin while the first instance survives.
            // Destroying the first instance then clears IsInitialized.
            SceneManager.LoadScene("next");
            Engine.Frame(0.02f);
            Assert.False(twin);
            Assert.True(first && Persistent.IsInitialized);
            Assert.Same(first, Persistent.Instance);
            Object.DestroyImmediate(first.gameObject);
            Assert.False(Persistent.IsInitialized);
        }

        [Fact]
        public void SceneSingletonKeepsItsDuplicateAndGoesWithItsScene()
        {
            Clean();
            // A plain Singleton logs the duplicate but keeps it alive past a frame, with Instance
            // still the first. The scene load then removes both and clears IsInitialized.
            var first = new GameObject("first", typeof(Scoped)).GetComponent<Scoped>();
            var twin = new GameObject("twin", typeof(Scoped)).GetComponent<Scoped>();
            Assert.Contains("Duplication of a Singleton, this is not allowed", Support.Log);
            Engine.Frame(0.02f);
            Assert.True(twin && Scoped.Instance == first);
            SceneManager.LoadScene("next");
            Engine.Frame(0.02f);
            Assert.False(Scoped.IsInitialized || first || twin);
        }

        [Fact]
        public void DontDestroyOnLoadKeepsOnlyTheFirst()
        {
            Clean();
            var kept = new GameObject("kept", typeof(LorreNix.DontDestroyOnLoad));
            var twin = new GameObject("twin", typeof(LorreNix.DontDestroyOnLoad));
            var plain = new GameObject("plain");
            SceneManager.LoadScene("next");
            Engine.Frame(0.02f);
            // Only the first carrier survives the load; the second carrier and the plain object go
            // with the scene.
            Assert.Equal((true, false, false), ((bool)kept, (bool)twin, (bool)plain));
        }

        [Fact]
        public void GPSynchronizerLoadsTheStoreOnceUnlessForced()
        {
            Support.Start(Support.Project());
            // Set before the synchronizer exists, and adding the component leaves it at 40.
            // Initialize(true) then loads the stored value, 25 in this project.
            GPv3.SetParameter("rotationSpeed", 40f);
            var sync = new GameObject("sync", typeof(GPSynchronizer)).GetComponent<GPSynchronizer>();
            Assert.Equal(40f, GPv3.GetParameter<float>("rotationSpeed"));
            sync.Initialize(true);
            Assert.Equal(25f, GPv3.GetParameter<float>("rotationSpeed"));
        }

        /// <summary>Each With* replaces one channel of a copy; brand colours keep their hue.</summary>
        [Theory]
        [InlineData(0, "Orange")]
        [InlineData(1, "Red")]
        [InlineData(2, "Blue")]
        [InlineData(3, "ClearBlue")]
        public void ColourChannelsReplacedOneAtATime(int channel, string brand)
        {
            Color c = new Color(0.1f, 0.2f, 0.3f, 0.4f);
            Color32 c32 = new Color32(10, 20, 30, 40);
            // c stays unchanged, as the check after the loop shows, so each With* returns a
            // changed copy.
            Color g = channel switch { 0 => c.WithR(0.9f), 1 => c.WithG(0.9f), 2 => c.WithB(0.9f), _ => c.WithA(0.9f) };
            Color32 got32 = channel switch { 0 => c32.WithR(200), 1 => c32.WithG(200), 2 => c32.WithB(200), _ => c32.WithA(200) };
            float[] was = { c.r, c.g, c.b, c.a }, got = { g.r, g.g, g.b, g.a };
            byte[] bytes = { got32.r, got32.g, got32.b, got32.a };
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(i == channel ? 0.9f : was[i], got[i]);
                // The original bytes are 10, 20, 30 and 40, that is 10 * (i + 1).
                Assert.Equal(i == channel ? 200 : 10 * (i + 1), bytes[i]);
            }
            Assert.Equal(0.1f, c.r);

            var colour = (Color)typeof(SolviraColor).GetProperty(brand).GetValue(null);
            float[] rgb = { colour.r, colour.g, colour.b };
            // The Blue colours peak in the blue channel, Orange and Red in the red one, and all
            // are opaque.
            Assert.Equal(brand.EndsWith("Blue") ? 2 : 0, System.Array.IndexOf(rgb, rgb.Max()));
            Assert.Equal(1f, colour.a);
        }

        [Fact]
        public void ColourEventsCarryTheirValues()
        {
            var seen = new List<object>();
            var changed = new ColorChangedEvent();
            changed.AddListener(c => seen.Add(c));
            changed.Invoke(SolviraColor.Orange);
            var hsv = new HSVChangedEvent();
            hsv.AddListener((h, s, v) => seen.Add((h, s, v)));
            hsv.Invoke(0.5f, 1f, 0.25f);
            // Listeners receive the values unchanged, in the order the events were invoked.
            Assert.Equal(new object[] { SolviraColor.Orange, (0.5f, 1f, 0.25f) }, seen.ToArray());
        }

        /// <summary>Depth-first under the given transform, a child's subtree before its next sibling; the transform itself is not matched.</summary>
        [Theory]
        [InlineData("b", "a")]
        [InlineData("t", "x")]
        [InlineData("root", null)]
        [InlineData("none", null)]
        public void FindDeepChildSearchesDepthFirst(string name, string parentName)
        {
            Clean();
            var root = new GameObject("root").transform;
            Transform Add(string n, Transform parent) { var t = new GameObject(n).transform; t.SetParent(parent); return t; }
            // The tree is root→a→b, root→x→t, then root→t. Searching for "t" finds x's child
            // first, because x's subtree is searched before its later sibling.
            Add("b", Add("a", root));
            Add("t", Add("x", root));
            Add("t", root);
            // Neither "root" nor a missing name matches, so the ?. yields null.
            Assert.Equal(parentName, root.FindDeepChild(name)?.parent.name);
        }
    }
}
