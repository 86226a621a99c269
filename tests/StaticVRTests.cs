// StaticVR force plates: the plate pair stand-in (stubs/Devices) found by name, weights and centres
// of pressure through the StaticVR API, tare, the state machine; frames and the name search on
// pseudo-terminals the tests answer themselves.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Api = Solvira.Device.Platform.StaticVR;

namespace Tests
{
    public class StaticVRTests
    {
        /// <summary>The plate pair stand-in, started as a process and killed on Dispose.</summary>
        sealed class Plates : IDisposable
        {
            readonly Process _process;
            /// <summary>
            /// Holds the lines the plates process prints. The reader thread fills it and Said reads
            /// it, so every access takes the lock.
            /// </summary>
            readonly List<string> _output = new List<string>();
            /// <summary>
            /// Device paths of the two plates, taken from the process's KFORCEPlateL and
            /// KFORCEPlateR lines.
            /// </summary>
            public string Left, Right;

            /// <summary>
            /// left and right are the plates' initial corner loads. They are passed only when left
            /// is given, so both null start the process with neither.
            /// </summary>
            public Plates(string left, string right)
            {
                // Takes the build configuration folder of this test assembly, so the plates binary
                // built with the same configuration is run.
                string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
                var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
                info.ArgumentList.Add(Path.Combine(Support.Root, "stubs", "Devices", "bin", config, "net10.0", "Devices.dll"));
                info.ArgumentList.Add("plates");
                if (left != null) { info.ArgumentList.Add(left); info.ArgumentList.Add(right); }
                _process = Process.Start(info);
                // Standard output is drained on a background thread, so the process does not block
                // on a full pipe and the thread does not keep the test process alive.
                new Thread(() =>
                {
                    string line;
                    while ((line = _process.StandardOutput.ReadLine()) != null) lock (_output) _output.Add(line);
                }) { IsBackground = true }.Start();
                // The First calls below throw if the path lines are missing, so the constructor
                // first waits up to 20 s for the ready line.
                Assert.True(SpinWait.SpinUntil(() => Said("plates ready"), 20000));
                lock (_output)
                {
                    Left = _output.First(l => l.StartsWith("KFORCEPlateL ")).Split(' ')[1];
                    Right = _output.First(l => l.StartsWith("KFORCEPlateR ")).Split(' ')[1];
                }
                // Listed as the system's serial ports COM3 and COM4 (stubs/Devices/serialports.c).
                Directory.CreateDirectory(Ports);
                foreach (var (name, target) in new[] { ("COM3", Left), ("COM4", Right) })
                {
                    // Each link is deleted first because CreateSymbolicLink throws if the path
                    // exists; File.Delete does nothing for a missing file.
                    File.Delete(Path.Combine(Ports, name));
                    File.CreateSymbolicLink(Path.Combine(Ports, name), target);
                }
            }

            /// <summary>
            /// Read once from SERIAL_PORTS_DIR when the type initialises; the constructor and
            /// Dispose build the COM3 and COM4 paths under it.
            /// </summary>
            static readonly string Ports = Environment.GetEnvironmentVariable("SERIAL_PORTS_DIR");

            public bool Said(string line) { lock (_output) return _output.Contains(line); }
            public void Send(string line) => _process.StandardInput.WriteLine(line);

            /// <summary>Quitting closes the plates as the program does, while the stand-in still reads them.</summary>
            public void Dispose()
            {
                Application.Quit();
                // Frames run until the program's own quit path has closed the plates. The process
                // is killed only afterwards, so it is still there to see the close.
                Until(() => Engine.HasQuit);
                _process.Kill();
                _process.WaitForExit();
                // Removing the links keeps the next test's search from finding the ports of a dead
                // process.
                File.Delete(Path.Combine(Ports, "COM3"));
                File.Delete(Path.Combine(Ports, "COM4"));
            }
        }

        /// <summary>
        /// Defaults to 5 s instead of the 20 s that Support uses.
        /// </summary>
        static bool Until(Func<bool> done, double seconds = 5) => Support.Until(done, seconds);

        /// <summary>
        /// A Type target invokes a static method with no instance, and any other target invokes an
        /// instance method; both public and non-public names are searched.
        /// </summary>
        static object Call(object target, string name, params object[] args) =>
            (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(target is Type ? null : target, args);

        /// <summary>A project using the plates, started with fresh device settings, until the search finds the stand-in's plates.</summary>
        static Plates Running(string left = null, string right = null, int usage = (int)Usage.Optionnal, string forcePlate = "kforce_plates")
        {
            // Fresh settings with the given forcePlate are saved before the player starts, so the
            // run reads them rather than an earlier test's.
            DeviceSettings.Singleton = new DeviceSettings();
            DeviceSettings.Singleton.devices.forcePlate = forcePlate;
            FileLoader.SaveDeviceSettings();
            // The plates and their COM3 and COM4 links exist before the start, so the search can
            // find them.
            var plates = new Plates(left, right);
            try
            {
                // Every project gets the usage, whichever one is current.
                Support.Start(Support.Project(p => { foreach (JObject x in p["projects"]) x["packageData"]["staticVR_usage"] = usage; }));
                Assert.True(Until(StaticVR_Manager.IsReady));
                return plates;
            }
            catch
            {
                // On a failed start the process is killed and the links are removed before the
                // exception goes on.
                plates.Dispose();
                throw;
            }
        }

        static DeviceSettings Reloaded()
        {
            // Clearing the singleton and reading it again gives a new instance, which the tests
            // treat as what the settings file now holds.
            DeviceSettings.Singleton = null;
            return DeviceSettings.Singleton;
        }

        /// <summary>
        /// Uses the same corner order as the comma lists given to Running: front left, front right,
        /// rear left, rear right.
        /// </summary>
        static float[] Corners(TickInformation t) => new[] { t.frontLeft, t.frontRight, t.rearLeft, t.rearRight };

        [Fact]
        public void PlatesFoundByNameGiveWeightAndCoPAndTareIsSaved()
        {
            using var plates = Running("10,10,10,10", "40,40,20,20", (int)Usage.Needed, "none");
            // Running saves the detected plates as the force plate device.
            Assert.Equal(ForcePlateDevice.KFORCE_PLATES, Reloaded().devices.GetForcePlateDevice());
            // 10 × 4 on the left plus 40 + 40 + 20 + 20 on the right gives 160.
            Assert.True(Until(() => Api.GetWeight() == 160));

            // Left plate 40 centred, right plate 120 with 80 in front: over 123 + 244 by 238.
            var device = (ForcePlateDevice_KFORCEPlates)StaticVR_Manager.CurrentForcePlateDevice;
            // Waits until the normalised CoP and the raw, flexible and old flexible computations
            // all agree within 1e-3.
            Assert.True(Until(() => (Api.GetCoP() - new Vector2(0.3324f, 0.25f)).magnitude < 1e-3 && (device.GetRawCoP() - Api.GetCoP()).magnitude < 1e-3
                && (device.GetFlexibleModeCoP() - Api.GetCoP()).magnitude < 1e-3 && (device.GetOldFlexibleModeCoP() - Api.GetCoP()).magnitude < 1e-3));
            // The numbers fit plate centres 122 mm either side of the middle, half of 244, over a
            // range of 183.5 mm, half of 244 + 123. That gives (120 × 122 − 40 × 122) / 160 = 61
            // mm, and 61 / 183.5 ≈ 0.3324.
            Assert.Equal(0.3324, Api.GetCoP().x, 3);
            // The right plate's (80 − 40) / 120 = 1/3, weighted by its 120 of 160, gives 0.25; the
            // centred left plate adds 0.
            Assert.Equal(0.25, Api.GetCoP().y, 3);
            // Real values are in millimetres: x is 61 as above, and y is 0.25 × 119, half the 238
            // length, so 29.75.
            Assert.Equal(61.0, Api.GetRealCoP().x, 2);
            Assert.Equal(29.75, Api.GetRealCoP().y, 2);
            Assert.Equal(992.54, Api.GetRealCoG(1.8f).y, 2);
            Assert.True(Api.HasConsistentWeight());
            // The right plate alone: (80 − 40) / 120.
            Assert.Equal(1 / 3.0, StaticVR_Manager.GetRightCoP().Value.y, 5);
            // The feedback text shows the weight with two decimals.
            Assert.True(Until(() => Player.Commands.Find("StaticVRFeedback/Weight").GetComponent<Text>().text.EndsWith(" 160.00 kg")));
            Assert.True(Player.Commands.Find("StaticVRState/Connected").activeSelf);

            // The tare saves the current loads as both baselines, which the settings file then
            // holds, and the weight falls to 0.
            Player.Commands.Run("click StaticVRFeedback/TareButton");
            var saved = Reloaded().KFORCE;
            Assert.Equal(new[] { 10f, 10f, 10f, 10f }, Corners(saved.leftBaseline));
            Assert.Equal(new[] { 40f, 40f, 20f, 20f }, Corners(saved.rightBaseline));
            Assert.True(Until(() => Api.GetWeight() == 0));
            // Each left corner goes 10 above its baseline: 4 × 10 = 40.
            plates.Send("load L 20 20 20 20");
            Assert.True(Until(() => Api.GetWeight() == 40));
        }

        [Fact]
        public void FactorSlidersScaleTheirOffsetsAndBalanceSharesThePlates()
        {
            // Both plates loaded to the rear, 20 of 80 in front: y at -0.5 of the half-length 119 mm.
            using var plates = Running("10,10,30,30", "10,10,30,30");
            bool At(float x, float y) => (Api.GetRealCoP() - new Vector2(x, y)).magnitude < 1e-2;
            // y = (20 − 60) / 80 × 119 = −59.5.
            Assert.True(Until(() => At(0, -59.5f)));
            Player.Commands.Run("slide FrontSlider 20");
            Player.Commands.Run("slide RearSlider 50");
            // With these two slider values the same loads give half the rear offset.
            Assert.True(Until(() => At(0, -29.75f)));
            // The right plate counts 3 to the left one's 1: x = 183.5 (0.75 - 0.25) (1 - 123 / 367).
            Player.Commands.Run("slide LeftSlider 20");
            Player.Commands.Run("slide BalanceSlider 0.75");
            Assert.True(Until(() => At(61f, -29.75f)));
        }

        [Fact]
        public void WeightsByFlagFollowTheBaselineTheMinimalWeightAndTheBounds()
        {
            using var plates = Running("10,20,30,40", "50,60,70,80");
            var device = (ForcePlateDevice_KFORCEPlates)StaticVR_Manager.CurrentForcePlateDevice;
            Assert.True(Until(() => Api.GetWeight() == 360));
            var flags = new[] { WeightFlag.Front, WeightFlag.Rear, WeightFlag.Left, WeightFlag.Right, WeightFlag.Total };
            // Front is 10 + 20 + 50 + 60 = 140, rear 30 + 40 + 70 + 80 = 220, left 100, right 260,
            // total 360.
            Assert.Equal(new[] { 140f, 220f, 100f, 260f, 360f }, flags.Select(device.GetWeight));

            // The left plate tared; the right one d above its baseline on each corner.
            DeviceSettings.Singleton.KFORCE.leftBaseline = new TickInformation(10, 20, 30, 40);
            // Each row is (d, weight, consistent), and the right plate weighs 4d. The rows show
            // that a total of 1 reads as 0 while 2 is kept, and that −10 and 500 are consistent
            // while −10.5 and 501 are not.
            foreach (var (d, weight, consistent) in new[] { (0.25f, 0f, true), (0.5f, 2f, true), (-2.5f, -10f, true), (-2.625f, -10.5f, false), (125f, 500f, true), (125.25f, 501f, false) })
            {
                DeviceSettings.Singleton.KFORCE.rightBaseline = new TickInformation(50 - d, 60 - d, 70 - d, 80 - d);
                Assert.Equal(weight, Api.GetWeight());
                Assert.Equal(consistent, Api.HasConsistentWeight());
            }
        }

        [Fact]
        public void RunningTurnsToConnectionLostWhenTheFlowStops()
        {
            using var plates = Running();
            plates.Send("stop");
            // Once the flow stops, the plates stay found but are no longer ready.
            Assert.True(Until(() => StaticVR_Manager.GetState() == State.ConnectionLost));
            Assert.True(Api.IsFound());
            Assert.False(Api.IsReady());
        }

        [Fact]
        public void QuitIsRefusedWhileFoundThenClosesThePlatesAndQuits()
        {
            using var plates = Running();
            // While plates are found the device refuses to quit, so the manager can close them
            // first.
            Assert.False(StaticVR_Manager.CurrentForcePlateDevice.QuitAllowed(true));
            Application.Quit();
            Support.Frames(1);
            Assert.False(Engine.HasQuit);
            // After one frame the quit is held and the manager is closing the plates; the engine
            // quits later.
            Assert.Equal(State.Closing, StaticVR_Manager.GetState());
            Assert.True(Until(() => Engine.HasQuit));
            // Closing stops the data flow on both plates, as the plates process reports.
            Assert.True(SpinWait.SpinUntil(() => plates.Said("KFORCEPlateL data flow stopped") && plates.Said("KFORCEPlateR data flow stopped"), 2000));
        }

        /// <summary>
        /// Builds a 17-byte frame in this order: the FF FF FE header, the tick as high byte then
        /// low byte, then four 3-byte loads, high byte first, for rear left, rear right, front
        /// right and front left.
        /// </summary>
        static byte[] Frame(int tick, float fl, float fr, float rl, float rr)
        {
            var frame = new List<byte> { 0xFF, 0xFF, 0xFE, (byte)(tick >> 8), (byte)tick };
            foreach (float load in new[] { rl, rr, fr, fl })
            {
                // Loads are sent in ten-thousandths, so a load of 1 becomes 10000, bytes 00 27 10.
                int value = (int)Math.Round(load * 10000);
                frame.AddRange(new[] { (byte)(value >> 16), (byte)(value >> 8), (byte)value });
            }
            return frame.ToArray();
        }

        [Theory]
        [InlineData(18700, 40, 101)]
        [InlineData(100, 1350, 1250)]
        public void TickCounterWrapsAt18761(int previous, int tick, int elapsed)
        {
            int previousTick = previous;
            DateTime start = new DateTime(2024, 1, 1), previousDate = start;
            // The frame goes in as two-digit hex strings; previousTick and previousDate are
            // updated through ref.
            var t = new TickInformation(Frame(tick, 1, 2, 3, 4).Select(b => b.ToString("X2")).ToList(), ref previousTick, ref previousDate);
            Assert.Equal(tick, previousTick);
            // The counter wraps, so 18700 to 40 counts 61 + 40 = 101 ticks, and each tick adds
            // 0.010660413 ms to the previous date.
            Assert.Equal(elapsed * 0.010660413, (t.realTime - start).TotalMilliseconds, 3);
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, Corners(t));
        }

        [Fact]
        public void SamplesMillisecondsApartAreInterpolatedAtTheTimeAsked()
        {
            DateTime start = new DateTime(2024, 1, 1, 12, 0, 0);
            // DateLerp is static and non-public, so it is called on the type. Asking 2.5 ms into a
            // 10 ms gap gives a quarter of each corner's 10, 20, 30 and 40.
            var t = (TickInformation)Call(typeof(TickInformation), "DateLerp", new TickInformation(start, 0, 0, 0, 0, 0),
                new TickInformation(start.AddMilliseconds(10), 0, 10, 20, 30, 40), start.AddMilliseconds(2.5));
            Assert.Equal(new[] { 2.5f, 5f, 7.5f, 10f }, Corners(t));
        }

        [Fact]
        public void FramesOfTheWrongLengthOrOutOfSyncAreDropped()
        {
            DeviceSettings.Singleton = new DeviceSettings();
            // The port opens on pty.Path, and the test reads the plate's requests and writes its
            // frames through pty.
            var pty = new Pty();
            var port = new SerialPort(pty.Path) { ReadTimeout = 2000 };
            port.Open();
            var plate = new KFORCEPlate(port, KFORCEPlate.Side.Left);
            var buffer = new byte[64];
            while (Array.IndexOf(buffer, (byte)StaticVRByteCode.START_DATAFLOW) < 0) pty.Read(buffer);
            Thread.Sleep(50);

            var bytes = new List<byte>(new byte[17]);                  // joined mid-frame: out of sync
            bytes.AddRange(Frame(1, 1, 2, 3, 4));
            bytes.AddRange(Frame(2, 9, 9, 9, 9).Append((byte)0));      // 18 bytes
            bytes.AddRange(Frame(3, 5, 6, 7, 8));
            // A header with nothing after it, which must add no sample.
            bytes.AddRange(new byte[] { 0xFF, 0xFF, 0xFE });
            pty.Write(bytes.ToArray());

            // The parsed samples are read from the plate's private smoothing list, and each read
            // takes the lock because the plate's read thread fills the list.
            var smoothing = typeof(KFORCEPlate).GetField("smoothingClass", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plate);
            var history = (List<TickInformation>)smoothing.GetType().GetField("_tickInformations", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(smoothing);
            Assert.True(SpinWait.SpinUntil(() => { lock (history) return history.Count >= 3; }, 2000));
            // The extra 100 ms leaves time for any wrongly accepted frame to show up before the
            // exact comparison.
            Thread.Sleep(100);
            lock (history)
                Assert.Equal(new[] { "0 0 0 0", "1 2 3 4", "5 6 7 8" }, history.Select(t => string.Join(" ", Corners(t))));
            // Close is non-public, so it is called through reflection to stop the plate.
            Call(plate, "Close");
        }

        [Theory]
        [InlineData("KFORCEPlateL", "left")]
        [InlineData("KFORCEPlateR", "right")]
        [InlineData("KFORCEPlateX", "invalid")]
        [InlineData("noise", "invalid")]
        [InlineData(null, "none")]
        public void ResearchMatchesTheNameAnsweredOnThePort(string answer, string expected)
        {
            // Debug mode and a cleared log let the check below see only this probe's lines.
            Solvira.Tools.SolviraPackage.s_debugMode = true;
            lock (Support.Log) Support.Log.Clear();
            var pty = new Pty();
            // With an answer, a thread waits for the GET_NAME byte and writes the name once. With
            // null nothing answers, so only the read timeout ends the probe, no callback runs, and
            // the result stays "none".
            if (answer != null)
                new Thread(() =>
                {
                    var buffer = new byte[64];
                    int n;
                    while ((n = pty.Read(buffer)) > 0)
                        if (Array.IndexOf(buffer, (byte)StaticVRByteCode.GET_NAME, 0, n) >= 0) { pty.Write(Encoding.ASCII.GetBytes(answer)); return; }
                }) { IsBackground = true }.Start();
            string result = "none";
            SerialPort kept = null;
            // The callbacks handle the invalid case, then the left match, then the right match;
            // only a match keeps the probe's serial port.
            new KFORCEResearch(pty.Path, (r, e) => result = "invalid", r => { result = "left"; kept = r.GetSerialPort(); },
                r => { result = "right"; kept = r.GetSerialPort(); }).Start();
            // A name, a mismatch or the 2 s read timeout ends the probe.
            Assert.True(SpinWait.SpinUntil(() => !KFORCEResearch.OpenedOnPort(pty.Path), 5000));
            Assert.Equal(expected, result);
            // The kept port is open only after a left or right match.
            Assert.Equal(expected == "left" || expected == "right", kept?.IsOpen == true);
            // A probe that closes itself ends its own thread without aborting it.
            lock (Support.Log) Assert.DoesNotContain(Support.Log, l => l.Contains("Can't abort thread"));
            // The test closes the port it was handed so the next test can open the same path.
            kept?.Close();
        }

        [Theory]
        [InlineData(-1f, -1f, 40f, 0f, 0f, 0f, -1, -1)]     // left plate alone, its outer rear corner
        [InlineData(0f, 0f, 40f, 0f, 1 / 3f, 120f, 0.3324, 0.25)]
        [InlineData(0.5f, 0.5f, 0f, 0.5f, 0.5f, 0f, 0, 0)]  // no weight: the centre
        public void ComputeCoPWeighsThePlatesOverTheirSpan(float lx, float ly, float lw, float rx, float ry, float rw, double x, double y)
        {
            // platformSize is 123 by 238 and platformSpace is 244, the same as in the plates
            // tests, so the middle row gives the same 0.3324 and 0.25.
            var setting = new ForcePlateDevice_Base.PlatformSetting { platformSize = new Vector2(123, 238), platformSpace = new Vector2(244, 0) };
            // ComputeCoP is non-public and is called through reflection.
            var cop = (Vector2)Call(setting, "ComputeCoP", new Vector2(lx, ly), lw, new Vector2(rx, ry), rw);
            Assert.Equal(x, cop.x, 3);
            Assert.Equal(y, cop.y, 3);
        }

        [Theory]
        [InlineData(0f, 0f, 40f, 0f, 0f, 40f, 0, 0)]
        [InlineData(-1f, 1f, 30f, 1f, 1f, 10f, -0.5, 1)]   // a quarter of the way from the left edge to the right one
        [InlineData(1f, 1f, 0.5f, -1f, -1f, 1f, 0, 0)]     // under 2 in all: the centre
        public void GetCoPWeighsThePlatesAlongEachAxis(float lx, float ly, float lw, float rx, float ry, float rw, double x, double y)
        {
            // For these sizes the range is (277 + 215) / 2 = 246 mm and the centres are 138.5 mm
            // out, so the second row gives (30 × −246 + 10 × 246) / 40 = −123, or −0.5.
            var setting = new ForcePlateDevice_Base.PlatformSetting { platformSize = new Vector2(215, 360), platformSpace = new Vector2(277, 0) };
            var cop = setting.GetCoP(new Vector2(lx, ly), lw, new Vector2(rx, ry), rw);
            Assert.Equal(x, cop.x, 3);
            Assert.Equal(y, cop.y, 3);
        }

        [Theory]
        [InlineData(1.5f, -3f, 1f, -1f)]
        [InlineData(0.2f, -0.4f, 0.2f, -0.4f)]
        public void ClampCoPClampsEachAxis(float x, float y, float cx, float cy)
        {
            // Each axis is bounded to −1 and 1 on its own: 1.5 becomes 1 and −3 becomes −1, while
            // values inside pass unchanged.
            Assert.Equal(new Vector2(cx, cy), (Vector2)Call(typeof(StaticVR_Manager), "ClampCoP", new Vector2(x, y)));
        }
    }
}
