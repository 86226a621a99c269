// Trackers (job 26), the external device synchronisation (job 27) and the file-browser samples (job 29).
using System;
using System.Collections.Generic;
using System.IO;
using Player;
using Solvira.Device.Tracker;
using Solvira.PatientManager.Settings;
using Solvira.Research;
using Solvira.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Valve.VR;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test drives a replaced OpenVR system, connecting and disconnecting devices by serial,
    /// and checks what TrackerManager makes of them.
    /// </summary>
    public class DevicesTests
    {
        /// <summary>The test scene with an empty device table, and no listener left by an earlier run.</summary>
        static void StartTestScene()
        {
            OpenVR.System = new CVRSystem();
            SteamVR_Events.DeviceConnected = new SteamVR_Events.Event<int, bool>();
            Support.Start(Support.Project());
            SceneManager.LoadScene(TestScene.Name);
            Support.Frames(2);
        }

        [Fact]
        public void ConnectedTrackerIsFollowedAndKeptOnReconnection()
        {
            StartTestScene();
            var events = new List<string>();
            // Each handler logs its event with the tracker's name, so the order of new,
            // disconnected and reconnected can be checked at the end.
            TrackerManager.Instance.NewTrackerConnected.AddListener(go => events.Add("new " + go.name));
            TrackerManager.Instance.TrackerDisconnected.AddListener(go => events.Add("disconnected " + go.name));
            TrackerManager.Instance.TrackerReconnected.AddListener(go => events.Add("reconnected " + go.name));
            var follower = UnityEngine.Object.FindObjectOfType<Tracker>(true);

            OpenVR.SetDevice("LHR-1", true);
            Support.Frames(1);
            var representation = TrackerManager.GetTracker(0);
            // The new tracker's representation is placed under the play area, and the scene's
            // follower is moved under it and activated.
            Assert.Same(UnityEngine.Object.FindObjectOfType<SteamVR_PlayArea>().transform, representation.parent);
            Assert.Same(representation, follower.transform.parent);
            Assert.True(follower.gameObject.activeInHierarchy);

            OpenVR.SetDevice("LHR-1", false);
            Support.Frames(1);
            // Disconnecting drops the count to zero and hides the follower.
            Assert.Equal(0, TrackerManager.Count);
            Assert.False(follower.gameObject.activeSelf);

            // The same serial returning at index 3 reuses the same representation and takes the
            // new device index. The follower goes back under it, and the event is a reconnection,
            // not a new tracker.
            OpenVR.System.Connect("LHR-1", index: 3);
            Support.Frames(1);
            Assert.Same(representation, TrackerManager.GetTracker(0));
            Assert.Equal(3, (int)representation.GetComponent<SteamVR_TrackedObject>().index);
            Assert.Same(representation, follower.transform.parent);
            Assert.Equal(new[] { "new Tracker_LHR-1", "disconnected Tracker_LHR-1", "reconnected Tracker_LHR-1" }, events);
        }

        [Fact]
        public void TrackerTakingTheIndexOfOneThatLeftIsAdded()
        {
            StartTestScene();
            OpenVR.SetDevice("LHR-1", true);
            OpenVR.SetDevice("LHR-1", false);
            // No frame runs between these calls, so the count follows each connection at once.
            // LHR-2 takes index 0, once LHR-1's, and is added as its own tracker; LHR-1 returning
            // at index 1 then makes two.
            OpenVR.System.Connect("LHR-2", index: 0);
            Assert.Equal(1, TrackerManager.Count);
            Assert.Equal("Tracker_LHR-2", TrackerManager.GetTracker(0).name);
            OpenVR.System.Connect("LHR-1", index: 1);
            Assert.Equal(2, TrackerManager.Count);
            Assert.Equal("Tracker_LHR-1", TrackerManager.GetTracker(1).name);
        }

        [Theory]
        [InlineData(ETrackedDeviceClass.GenericTracker, "{htc}vr_tracker_vive_1_0", 1)]
        [InlineData(ETrackedDeviceClass.Controller, "{htc}vr_tracker_vive_3_0", 1)]
        [InlineData(ETrackedDeviceClass.Controller, "{htc}vr_controller_vive_1_5", 0)]
        [InlineData(ETrackedDeviceClass.HMD, "{htc}vr_tracker_vive_1_0", 0)]
        public void OnlyTrackerClassesWithATrackerModelCount(ETrackedDeviceClass deviceClass, string renderModel, int count)
        {
            StartTestScene();
            // A generic tracker, or a controller with a tracker render model, counts. A controller
            // with a controller model, or an HMD even with a tracker model, does not.
            OpenVR.System.Connect("LHR-2", deviceClass, renderModel);
            Assert.Equal(count, TrackerManager.Count);
        }

        [Fact]
        public void UnreadableSerialMakesNoTracker()
        {
            StartTestScene();
            SolviraPackage.s_debugMode = true;
            // A 64-character serial makes reading the device's serial fail with
            // TrackedProp_BufferTooSmall, so no tracker is made and the error is logged.
            OpenVR.SetDevice(new string('X', 64), true);
            Assert.Equal(0, TrackerManager.Count);
            Assert.Contains(Support.Log, l => l.Contains("Cannot get informations about connected tracker.") && l.Contains("TrackedProp_BufferTooSmall"));
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void CtrlShift1ShowsTheSynchronisationInterface(bool ctrl, bool shift, bool shown)
        {
            StartTestScene();
            var sync = UnityEngine.Object.FindObjectOfType<ExternalDeviceSynchronisation>();
            Assert.False(sync.Interface.activeSelf);
            // Left Control and right Shift are held while 1 is pressed; the interface opens only
            // with both down.
            if (ctrl) Input.HoldKey(KeyCode.LeftControl, 1);
            if (shift) Input.HoldKey(KeyCode.RightShift, 1);
            Input.PressKey(KeyCode.Alpha1);
            Support.Frames(1);
            Assert.Equal(shown, sync.Interface.activeSelf);
        }

        [Fact]
        public void ApplyPlaysTheImpulseOnTheChosenDeviceAndKeepsIt()
        {
            // AUDIO_LOG names the file where played audio is reported; deleting it first means the
            // wait below sees only this run's report.
            string report = Environment.GetEnvironmentVariable("AUDIO_LOG");
            File.Delete(report);
            DeviceSettings.Singleton = null;
            StartTestScene();
            UnityEngine.Object.FindObjectOfType<ExternalDeviceSynchronisation>().Interface.SetActive(true);
            // Entry 2 of the audio device list is chosen, then Apply plays the impulse on it.
            Commands.Run("select AudioDeviceDropdown 2");
            Commands.Run("click Apply");
            // Waits up to 5 s for the report. Its 4800 bytes are 8000 Hz × 0.15 s = 1200 samples ×
            // 4 bytes × 1 channel. Format 3 is the WAVE tag for IEEE float, and dropdown entry 2
            // played on waveOut device 1.
            Assert.True(Support.Until(() => File.Exists(report), 5));
            // impulse.wav's 40 samples as 32-bit float (AudioFileReader), in one 150 ms buffer of WaveOutEvent.
            Assert.Equal("waveOut device 1 (Headphones (High Definition Audio Device)): format 3, channels 1, 8000 Hz, 32 bits, 4800 bytes\n", File.ReadAllText(report));

            // With the singleton cleared and the scene reloaded, the dropdown still shows entry 2,
            // so the device chosen by Apply outlasts the reload.
            DeviceSettings.Singleton = null;
            SceneManager.LoadScene(TestScene.Name);
            Support.Frames(1);
            Assert.Equal(2, UnityEngine.Object.FindObjectOfType<ExternalDeviceSynchronisation>().AudioDeviceDropdown.value);
        }

        static string StartSamples()
        {
            // Returns the project folder so a test can put its sample files there.
            string dir = Support.Project();
            Support.Start(dir, scene: SamplesScene.Name);
            Support.Frames(1);
            return dir;
        }

        /// <summary>Clicks a sample's button and answers its file panel.</summary>
        static void Click(string button, string answer)
        {
            // The file panel reads its answer from the console, so the answer is queued before the
            // click.
            Console.SetIn(new StringReader(answer + "\n"));
            Commands.Click(Commands.Find(button));
            Support.Frames(2);
        }

        [Fact]
        public void SamplesReadAndWriteTheirFiles()
        {
            string dir = StartSamples();
            // The text file is written before it is opened; Output then shows its content.
            File.WriteAllText(Path.Combine(dir, "note.txt"), "A note");
            Click("OpenFileText", Path.Combine(dir, "note.txt"));
            Click("SaveFileImage", Path.Combine(dir, "red.png"));
            Click("SaveFileText", Path.Combine(dir, "sample.txt"));

            Assert.Equal("A note", Commands.Find("Output").GetComponent<Text>().text);
            var image = new Texture2D(2, 2);
            image.LoadImage(File.ReadAllBytes(Path.Combine(dir, "red.png")));
            Assert.Equal((100, 100), (image.width, image.height));
            Assert.Equal(Color.red, image.GetPixel(50, 50));
            Assert.Equal("Example text created by StandaloneFileBrowser", File.ReadAllText(Path.Combine(dir, "sample.txt")));
        }

        [Theory]
        [InlineData("OpenFileText")]
        [InlineData("SaveFileImage")]
        [InlineData("SaveFileText")]
        public void EmptyPathWritesNothing(string button)
        {
            string dir = StartSamples();
            int files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length;
            // An empty answer leaves the folder's file count and the output text unchanged, for
            // opening as well as for both saves.
            Click(button, "");
            Assert.Equal(files, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length);
            Assert.Equal("", Commands.Find("Output").GetComponent<Text>().text);
        }
    }
}
