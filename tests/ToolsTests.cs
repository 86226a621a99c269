// The package's tools: in-game console, FPS panel, shortcuts panel, screen mode, recenter and the
// session time limit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Player;
using Solvira;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Solvira.Tools;
using Solvira.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so the constructor runs before
    /// every test and Dispose runs after it. Static state set by one test therefore never reaches
    /// the next one.
    /// </summary>
    public class ToolsTests : IDisposable
    {
        /// <summary>
        /// InGameConsole.logs is static. Without this clearing, entries and their counts from an
        /// earlier test would show up in Logged and in the console's entry list.
        /// </summary>
        public ToolsTests() => InGameConsole.logs.Clear();

        /// <summary>The state that GPv3, the GP link, ScreenMode and XR keep for the whole process.</summary>
        public void Dispose()
        {
            // Drops the GP link first and then reinitialises GPv3, so a test that linked GP or set
            // SCREEN_MODE or SESSION_DURATION leaves no trace for the next test.
            SetLink(false);
            GPv3.Initialize(true);
            // A screen-mode test on two displays ends with XRSettings.enabled false, as its
            // assertion shows, so XR is switched back on here.
            XRSettings.enabled = true;
            // The flag is private and static, so it is reset through reflection. If the field were
            // renamed, GetField would return null and this line would throw.
            typeof(ScreenMode).GetField("s_isScreenModeEnabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        /// <summary>The GP link's state, as parameter@initialize sets it.</summary>
        static void SetLink(bool up) =>
            typeof(Communication).GetField("_communicationEtablished", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, up);

        /// <summary>
        /// Returns the packageData object of the first project. Tests edit it to set
        /// console_keycode, recenter_* and limitedSession_* before the project starts. The cast
        /// throws if that node is not an object.
        /// </summary>
        static JObject Package(JObject projects) => (JObject)projects["projects"][0]["packageData"];

        /// <summary>
        /// Matches a substring in any stored entry. A message counts even when repeats of it were
        /// folded into one entry with a count.
        /// </summary>
        static bool Logged(string text) => InGameConsole.logs.Values.Any(l => l.content.Contains(text));

        /// <summary>Starts as the player does, on a first scene holding a rig with its main camera.</summary>
        static Transform StartWithRig(string project, int displays = 1)
        {
            // Stays null until scene 0 loads, because only the registered builder lambda assigns
            // it.
            Transform rig = null;
            // Support.Log is shared, so it is cleared under its lock.
            lock (Support.Log) Support.Log.Clear();
            // Resets the engine first. The project path, the displays and the templates are set
            // after the reset and before the first scene loads, so the load and the
            // InitializeOnLoad methods see them.
            Engine.Reset();
            Application.dataPath = Path.Combine(project, "Assets");
            // Creates one Display per requested display. Screen-mode tests pass 2 so that
            // Display.displays[1] exists.
            Display.displays = Enumerable.Range(0, displays).Select(_ => new Display()).ToArray();
            Templates.Register();
            SceneManager.RegisterScene("Rig", () =>
            {
                rig = new GameObject("Rig").transform;
                // Tagging the child MainCamera is what lets Camera.main find it. Passing false to
                // SetParent keeps its local pose at zero under the rig.
                new GameObject("Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" }.transform.SetParent(rig, false);
            });
            SceneManager.LoadSceneNow(0);
            // Runs after the scene load, so these methods find the rig already present, as in the
            // player; the recenter test then finds SteamVR_Recenter on it.
            Engine.RunInitializeOnLoadMethods(typeof(Variables).Assembly);
            return rig;
        }

        /// <summary>
        /// Find returns null for a missing path, so a wrong path fails here with an exception
        /// rather than an assertion.
        /// </summary>
        static string Label(Transform entry, string path) => entry.Find(path).GetComponent<Text>().text;

        #region Console
        /// <summary>
        /// The console starts hidden and the Quote key toggles it. Three identical messages become
        /// one entry whose count badge reads 3.
        /// </summary>
        [Fact]
        public void ConsoleKeepsPackageMessagesWithTheirCountsAndShowsThemOnItsKey()
        {
            Support.Start(Support.Project());
            var console = UnityEngine.Object.FindObjectOfType<InGameConsole>();
            Support.Frames(1);
            Assert.False(console.mainPanel.activeSelf);

            Input.PressKey(KeyCode.Quote);
            Support.Frames(1);
            Assert.True(console.mainPanel.activeSelf);
            // When the console opens it holds a single entry, the start message checked below.
            Assert.Equal(1, console.container.childCount);
            for (int i = 0; i < 3; i++)
            {
                SolviraPackageDebug.Log("Repeated", "");
                Support.Frames(InGameConsole.logs.Count);
            }

            var entries = console.container.Cast<RectTransform>().ToList();
            Assert.Contains("Project started", Label(entries[0], "Label"));
            // Single throws unless exactly one entry ends with "Repeated". This proves the three
            // logs were folded together, not listed three times.
            var repeated = entries.Single(e => Label(e, "Label").EndsWith("Repeated"));
            Assert.Equal("3", Label(repeated, "Count/Label"));
            Assert.True(repeated.Find("Count").gameObject.activeSelf);
            // The badge shows only on folded entries; the start message has count 1 and no badge.
            Assert.False(entries[0].Find("Count").gameObject.activeSelf);

            // Each line 14 * 1.15 high plus 4, at least 24; each entry 8 below the one before.
            float y = -4;
            foreach (var entry in entries)
            {
                Assert.Equal(y, entry.anchoredPosition.y, 3);
                // 14 * 1.15 gives 16.1 per line. A one-line label gives 16.1 + 4 = 20.1, raised to
                // the minimum of 24. Two lines give 36.2. So the first entry sits at -4 and, if it
                // has one line, the next at -4 - 24 - 8 = -36.
                Assert.Equal(Mathf.Max(Label(entry, "Label").Split('\n').Length * 16.1f + 4, 24), entry.sizeDelta.y, 3);
                y -= entry.sizeDelta.y + 8;
            }

            Input.PressKey(KeyCode.Quote);
            Support.Frames(1);
            Assert.False(console.mainPanel.activeSelf);
        }

        [Fact]
        public void ConsoleOpensOnTheProjectsKeyOnly()
        {
            // Sets console_keycode to BackQuote. Quote, which opened the console in the default
            // project, must then do nothing.
            Support.Start(Support.Project(p => Package(p)["console_keycode"] = (int)KeyCode.BackQuote));
            var console = UnityEngine.Object.FindObjectOfType<InGameConsole>();
            Input.PressKey(KeyCode.Quote);
            Support.Frames(1);
            Assert.False(console.mainPanel.activeSelf);
            Input.PressKey(KeyCode.BackQuote);
            Support.Frames(1);
            Assert.True(console.mainPanel.activeSelf);
        }

        /// <summary>
        /// Counts up to 9999 are shown as digits; anything larger reads "9999+".
        /// </summary>
        [Theory]
        [InlineData(1, "1")]
        [InlineData(9999, "9999")]
        [InlineData(10000, "9999+")]
        public void ConsoleCountsCapAt9999(int count, string shown) =>
            Assert.Equal(shown, new InGameConsole.LogStruct("x", InGameConsole.LogType.LOG, "") { count = count }.CountString);
        #endregion

        #region FPS panel
        /// <summary>
        /// The F key toggles the parent of the label. With the default frame step, 60 frames make
        /// one second, and the label then reads 60.
        /// </summary>
        [Fact]
        public void FpsPanelShowsOnItsKey()
        {
            Support.Start(Support.Project());
            var panel = UnityEngine.Object.FindObjectOfType<FPSCounterPanel>();
            Support.Frames(60);
            Assert.False(panel.Label.transform.parent.gameObject.activeSelf);
            Input.PressKey(KeyCode.F);
            Support.Frames(60);
            Assert.True(panel.Label.transform.parent.gameObject.activeSelf);
            Assert.Equal("FPS: 60", panel.Label.text);
            Input.PressKey(KeyCode.F);
            Support.Frames(1);
            Assert.False(panel.Label.transform.parent.gameObject.activeSelf);
        }

        /// <summary>
        /// As the data shows, above 80 is green, 61 to 80 is yellow, and 60 or below is red.
        /// </summary>
        [Theory]
        [InlineData(100, "green")]
        [InlineData(81, "green")]
        [InlineData(80, "yellow")]
        [InlineData(61, "yellow")]
        [InlineData(60, "red")]
        [InlineData(30, "red")]
        public void FpsColourBands(int fps, string colour)
        {
            Support.Start(Support.Project());
            var panel = UnityEngine.Object.FindObjectOfType<FPSCounterPanel>();
            // Runs 2 * fps frames of 1/fps seconds, that is two simulated seconds, so the reading
            // settles on fps. For example, fps 30 gives 60 frames of about 0.033 s.
            Support.Frames(2 * fps, 1f / fps);
            Assert.Equal("FPS: " + fps, panel.Label.text);
            var colours = new Dictionary<string, Color> { ["green"] = Color.green, ["yellow"] = Color.yellow, ["red"] = Color.red };
            Assert.Equal(colours[colour], panel.Label.color);
        }
        #endregion

        #region Shortcuts panel
        /// <summary>
        /// The current language chooses the sprite list, EN or FR. The buttons step through three
        /// sprites from the first.
        /// </summary>
        [Theory]
        [InlineData("English", "EN")]
        [InlineData("French", "FR")]
        public void ShortcutsPanelBrowsesTheSpritesOfTheLanguage(string language, string list)
        {
            Support.Start(Support.Project());
            I2.Loc.LocalizationManager.CurrentLanguage = language;
            var panel = UnityEngine.Object.FindObjectOfType<ShortcutsPanel>();
            Support.Frames(1);
            Assert.False(panel.mainPanel.activeSelf);

            Commands.Click(Commands.Find("Button_Open"));
            Assert.True(panel.mainPanel.activeSelf);
            Assert.Equal($"Shortcuts_{list}_1", panel.mainImage.sprite.name);
            // From sprite 1: Right gives 2, Left gives 1, and Left again wraps to 3.
            foreach (var (button, shown) in new[] { ("Right", 2), ("Left", 1), ("Left", 3) })
            {
                Commands.Click(Commands.Find("Button_" + button));
                Assert.Equal($"Shortcuts_{list}_{shown}", panel.mainImage.sprite.name);
            }
            // The container holds one toggle per sprite. Only the one for the shown sprite, the
            // third, is on.
            Assert.Equal(new[] { false, false, true }, panel.container.Cast<Transform>().Select(t => t.GetComponent<Toggle>().isOn));
            Commands.Click(Commands.Find("Button_Close"));
            Assert.False(panel.mainPanel.activeSelf);
        }

        /// <summary>
        /// Select takes a zero-based index and wraps it modulo 3 in both directions. -1 goes to the
        /// last sprite, 3 and -3 to the first, and 5 to the third.
        /// </summary>
        [Theory]
        [InlineData(-1, 3)]
        [InlineData(3, 1)]
        [InlineData(-3, 1)]
        [InlineData(5, 3)]
        public void ShortcutsSelectWrapsBothWays(int index, int shown)
        {
            Support.Start(Support.Project());
            var panel = UnityEngine.Object.FindObjectOfType<ShortcutsPanel>();
            Support.Frames(1);
            panel.Select(index);
            Assert.Equal($"Shortcuts_EN_{shown}", panel.mainImage.sprite.name);
            // Child indices are zero-based, hence shown - 1.
            Assert.True(panel.container.GetChild(shown - 1).GetComponent<Toggle>().isOn);
        }
        #endregion

        #region Screen mode
        /// <summary>
        /// With one display, screen mode is refused, logged, and XR stays on. With two, display 1
        /// is activated, XR is turned off, and the main camera gets a mirror child that takes over
        /// the audio listener.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void ScreenModeMirrorsTheMainCameraOnTheSecondDisplay(int displays)
        {
            Support.Start(Support.Project(), displays);
            GPv3.SetParameter("SCREEN_MODE", true);
            var main = Camera.main;
            // Set before the frames run, so the check below shows that the mirror copies the main
            // camera's field of view.
            main.fieldOfView = 75;
            Support.Frames(2);

            bool on = displays == 2;
            Assert.Equal(on, Logged("Screen mode activation"));
            Assert.Equal(!on, Logged("Can't enable second screen mode"));
            Assert.Equal(!on, XRSettings.enabled);
            // The displays > 1 test guards the index; with one display there is no displays[1].
            Assert.Equal(on, displays > 1 && Display.displays[1].active);
            Assert.Equal(!on, main.GetComponent<AudioListener>().enabled);
            var mirror = main.transform.Find("[ScreenMode] SecondScreenCamera");
            Assert.Equal(on, mirror != null);
            if (!on) return;
            var cam = mirror.GetComponent<Camera>();
            Assert.Equal((1, StereoTargetEyeMask.None, 75f), (cam.targetDisplay, cam.stereoTargetEye, cam.fieldOfView));
            Assert.True(mirror.GetComponent<AudioListener>().enabled);
            Assert.Equal(Vector3.zero, mirror.localPosition);
        }

        /// <summary>
        /// Three settable properties, so the copy test can show which of them CopyComponent carries
        /// over.
        /// </summary>
        public class Copied : MonoBehaviour
        {
            public float speed { get; set; }
            public string camera { get; set; }
            public string scene { get; set; }
        }

        [Fact]
        public void CopyComponentSkipsTheListedProperties()
        {
            var source = new GameObject("Source") { tag = "MainCamera" }.AddComponent<Copied>();
            (source.speed, source.camera, source.scene) = (2, "a", "b");
            // CopyComponent is private, static and generic, so it is called by reflection with T =
            // Component. It returns the new component on the destination object.
            var copy = (Copied)typeof(ScreenMode).GetMethod("CopyComponent", BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(typeof(Component)).Invoke(null, new object[] { source, new GameObject("Copy") });
            // speed is copied while camera and scene stay null. The copy keeps its own object name
            // "Copy" but gets the source's tag.
            Assert.Equal((2f, null, null, "Copy", "MainCamera"), (copy.speed, copy.camera, copy.scene, copy.name, copy.tag));
        }
        #endregion

        #region Recenter
        [Fact]
        public void RecenterOnTrackingTheKeysAndGp()
        {
            var rig = StartWithRig(Support.Project());
            var cam = Camera.main.transform;
            Support.Frames(2);
            Assert.NotNull(rig.GetComponent<SteamVR_Recenter>());

            // The first entry has no trigger: the first recenter happens on its own once tracking
            // gives a pose. The next three are the C key, joystick button 7 and the GP recenter
            // event.
            var triggers = new Action[] { null, () => Input.PressKey(KeyCode.C), () => Input.PressKey(KeyCode.JoystickButton7), () => Communication.OnRecenter.Invoke() };
            for (int i = 0; i < triggers.Length; i++)
            {
                // Each pass gives the camera a new local pose, x = 0.1, 0.4, 0.7, 1.0 and yaw 20,
                // 60, 100, 140.
                cam.localPosition = new Vector3(0.3f * i + 0.1f, 1.6f, -0.2f);
                cam.localEulerAngles = new Vector3(10, 40 * i + 20, 0);
                Support.Frames(1);
                // After the first pass, moving the camera alone leaves it off the origin, so no
                // recenter happens without a trigger.
                if (i > 0) Assert.NotEqual(0f, cam.position.magnitude, 2);
                triggers[i]?.Invoke();
                Support.Frames(1);
                Assert.Equal(0f, cam.position.magnitude, 3);
                Assert.Equal(0f, Mathf.DeltaAngle(0, cam.eulerAngles.y), 3);
            }
        }

        /// <summary>
        /// The base comes either from a parent transform or from the package's position and
        /// rotation. Screen mode replaces the base height.
        /// </summary>
        [Theory]
        [InlineData(true, 1f, 0.5f, 2f, 90f, false)]
        [InlineData(false, 0.5f, 1f, -1f, -30f, false)]
        [InlineData(false, 0.5f, 1f, -1f, -30f, true)]
        public void RecenterPutsTheCameraAtTheBase(bool fromParent, float x, float y, float z, float yaw, bool screenMode)
        {
            var rig = StartWithRig(Support.Project(p =>
            {
                Package(p)["recenter_FromParentTransform"] = fromParent;
                Package(p)["recenter_BasePosition"] = JObject.FromObject(new { x, y, z });
                Package(p)["recenter_BaseRotation"] = JObject.FromObject(new { x = 0, y = yaw, z = 0 });
            }));
            GPv3.SetParameter("SCREEN_MODE", screenMode);
            if (fromParent)
            {
                var parent = new GameObject("Base").transform;
                (parent.position, parent.eulerAngles) = (new Vector3(x, y, z), new Vector3(0, yaw, 0));
                rig.SetParent(parent, false);
            }
            var cam = Camera.main.transform;
            (cam.localPosition, cam.localEulerAngles) = (new Vector3(0.3f, 1.6f, 0.2f), new Vector3(0, 40, 0));
            Support.Frames(2);

            Assert.Equal(0f, Vector2.Distance(new Vector2(x, z), new Vector2(cam.position.x, cam.position.z)), 3);
            // In screen mode the height is 1.7 + 1.6 = 3.3 whatever the base y. Otherwise it is
            // the base y, for example 0.5 in the first row.
            Assert.Equal(screenMode ? 1.7f + 1.6f : y, cam.position.y, 3);
            Assert.Equal(cam.position.y, SteamVR_Recenter.CurrentRecenteredHeight, 3);
            Assert.Equal(0f, Mathf.DeltaAngle(yaw, cam.eulerAngles.y), 3);
        }
        #endregion

        #region Session time limit
        /// <summary>
        /// SESSION_DURATION is 2 seconds and frames are 1/60 s. The time limit counts only while
        /// playing.
        /// </summary>
        [Fact]
        public void SessionQuitsOncePlayedForItsDurationWhileGpIsLinked()
        {
            Support.Start(Support.Project());
            SetLink(true);
            GPv3.SetParameter("SESSION_DURATION", 2);
            Communication.OnPause.Invoke();
            // 180 paused frames, three seconds, add nothing to ElapsedTime.
            Support.Frames(180);
            Assert.Equal(0f, QuitManager.ElapsedTime);
            Communication.OnPlay.Invoke();
            Support.Frames(60);
            Assert.False(Engine.HasQuit);
            // 60 played frames make one second, leaving 1 of the 2 seconds.
            Assert.Equal(1f, QuitManager.RemainingTime, 2);
            Support.Frames(120);
            Assert.True(Engine.HasQuit);
            // The quit can come up to a frame late (1/60 is about 0.017 s), hence the range up to
            // 2.02.
            Assert.InRange(QuitManager.ElapsedTime, 2f, 2.02f);
        }

        [Theory]
        [InlineData("OnStop")]
        [InlineData("OnQuit")]
        public void GpStopAndQuitEndTheSession(string action)
        {
            Support.Start(Support.Project());
            ((UnityEngine.Events.UnityEvent)typeof(Communication).GetField(action).GetValue(null)).Invoke();
            Support.Frames(1);
            Assert.True(Engine.HasQuit);
        }

        /// <summary>
        /// Only the first row gives 5. The limit needs the package flag, the SESSION_DURATION key,
        /// the GP link and a positive number; 0, -1 and a non-number all give -1.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, 5, 5)]
        [InlineData(true, true, false, 5, -1)]
        [InlineData(true, true, true, 0, -1)]
        [InlineData(true, true, true, -1, -1)]
        [InlineData(false, true, true, 5, -1)]
        [InlineData(true, false, true, 5, -1)]
        [InlineData(true, true, true, null, -1)]
        public void SessionDurationIsMinusOneWithoutALimit(bool instance, bool key, bool link, object duration, int expected)
        {
            string project = Support.Project(p => Package(p)["limitedSession_AllowSessionDuration"] = instance);
            string parameters = Path.Combine(project, "SolviraData", "params.json");
            // Edits params.json before the start, so removing the key changes what is loaded at
            // startup.
            var json = JObject.Parse(File.ReadAllText(parameters));
            if (!key) json.Remove("SESSION_DURATION");
            File.WriteAllText(parameters, json.ToString());
            Support.Start(project);
            GPv3.Initialize(true);
            SetLink(link);
            // xUnit data holds null, which is swapped here for a string, so the value received is
            // not a number.
            if (key) GPv3.OnReceivedParameterValues(new Dictionary<string, object> { ["SESSION_DURATION"] = duration ?? "not a number" });
            Assert.Equal(expected, QuitManager.SessionDuration);
        }
        #endregion
    }
}
