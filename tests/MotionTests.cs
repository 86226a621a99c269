// The motion platforms: MotionVR on its stand-in's pseudo-terminal, MotionSystem through the
// ForceSeatMI stand-in, MotionVR+ through the SCN6 server stand-in; then the rules they rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.MotionVR;
using Solvira.Device.Platform.Internal.MotionVRPlus;
using Solvira.PatientManager.Settings;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, so the lists below hold
    /// only what one test started or created.
    /// </summary>
    public class MotionTests : IDisposable
    {
        readonly List<Process> _processes = new List<Process>();
        readonly List<string> _output = new List<string>();
        /// <summary>
        /// Symbolic links made by ListPort, deleted in Dispose.
        /// </summary>
        readonly List<string> _links = new List<string>();
        /// <summary>
        /// PATH as it was before CmdOnPath; null when that test left PATH alone.
        /// </summary>
        string _path;

        public void Dispose()
        {
            if (_path != null) Environment.SetEnvironmentVariable("PATH", _path);
            // A Kill that throws InvalidOperationException is ignored, so the remaining processes
            // are still killed.
            foreach (var p in _processes) { try { p.Kill(); } catch (InvalidOperationException) { } }
            // File.Delete does not throw for a missing file, so a link removed earlier is no
            // problem.
            foreach (var link in _links) File.Delete(link);
            // The SCN6 servers the code started: here its taskkill before each start kills none.
            foreach (var p in Process.GetProcesses())
                try
                {
                    // Field 3 of /proc/<pid>/stat is the parent pid, so only processes whose
                    // command line contains scn6 and whose parent is this test process are killed.
                    // A process that ends between the listing and the reads throws IOException and
                    // is skipped.
                    if (File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("scn6", StringComparison.OrdinalIgnoreCase) && File.ReadAllText($"/proc/{p.Id}/stat").Split(' ')[3] == Environment.ProcessId.ToString())
                        p.Kill();
                }
                catch (IOException) { }
            // The device settings the detection saved go back to their defaults for the next tests.
            DeviceSettings.Singleton = new DeviceSettings();
        }

        /// <summary>Starts a device stand-in; its output lines are kept.</summary>
        Process Device(string fileName, string arguments)
        {
            var p = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardInput = true });
            _processes.Add(p);
            new Thread(() => { string line; while ((line = p.StandardOutput.ReadLine()) != null) lock (_output) _output.Add(line); }) { IsBackground = true }.Start();
            return p;
        }

        static readonly string Devices = Path.Combine(Support.Root, "stubs", "Devices");

        bool Said(string text) { lock (_output) return _output.Any(l => l.Contains(text)); }

        /// <summary>Runs frames at about 60 a second until the condition holds.</summary>
        static void Until(Func<bool> condition, double seconds = 20, bool frames = true) => Assert.True(Support.Until(condition, seconds, frames), "timed out");

        /// <summary>Lists a device's port as a serial port of the system (stubs/Devices/serialports.c).</summary>
        void ListPort(string name, string target)
        {
            string dir = Environment.GetEnvironmentVariable("SERIAL_PORTS_DIR");
            Directory.CreateDirectory(dir);
            string link = Path.Combine(dir, name);
            // CreateSymbolicLink throws if the link already exists, so a link left by an earlier
            // run is removed first.
            File.Delete(link);
            File.CreateSymbolicLink(link, target);
            _links.Add(link);
        }

        /// <summary>Starts the MotionVR stand-in with its port listed as COM8.</summary>
        void StartMotionVR()
        {
            Device("dotnet", Path.Combine(Devices, "bin", "Debug", "net10.0", "Devices.dll") + " motionvr");
            // This waits up to 30 seconds without running engine frames, since no app has been
            // started yet.
            Until(() => Said("motionvr ready"), 30, frames: false);
            string pty; lock (_output) pty = _output.First(l => l.StartsWith("MotionVR ")).Split(' ')[1];
            ListPort("COM8", pty);
        }

        /// <summary>Calls an internal method of an object, or a static one of a type.</summary>
        static object Call(object target, string name, params object[] args)
        {
            // A Type as target means a static call with a null instance. The name must match a
            // single method of the type, or GetMethod throws AmbiguousMatchException; an exception
            // thrown by the method arrives wrapped in TargetInvocationException.
            var type = target as Type ?? target.GetType();
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// This edits the current project, picked by its currentProject index, and returns the
        /// project path. Usage is stored as its integer value.
        /// </summary>
        static string ProjectWith(string field, int usage, bool manualControl = false) => Support.Project(p =>
        {
            var data = p["projects"][(int)p["currentProject"]]["packageData"];
            data[field] = usage;
            data["motionVR_allowManualControl"] = manualControl;
        });

        static T Component<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        /// <summary>Puts the stand-in cmd.exe, for the taskkill before each SCN6 server start, on the path.</summary>
        void CmdOnPath()
        {
            // The separator is ':' because the tests run on Linux. Dispose restores the saved
            // value.
            _path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Devices + ":" + _path);
        }

        /// <summary>
        /// A socket to a server that answers each order (ending in '.') with reply(order), or closes
        /// at a null reply; the orders are kept.
        /// </summary>
        static Socket SCN6Server(List<string> orders, Func<string, string> reply)
        {
            // Port 0 lets the system choose a free loopback port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new Socket(SocketType.Stream, ProtocolType.Tcp);
            // The listener queues the connection, so Connect returns before AcceptSocket is
            // called. After that the listener stops, so no second client can connect.
            client.Connect(listener.LocalEndpoint);
            var server = listener.AcceptSocket();
            listener.Stop();
            new Thread(() =>
            {
                var buffer = new byte[256];
                int n;
                try
                {
                    // Each received chunk is split at '.', and empty pieces are dropped. The dot
                    // is added back when the order is recorded.
                    while ((n = server.Receive(buffer)) > 0)
                        foreach (string order in Encoding.ASCII.GetString(buffer, 0, n).Split('.', StringSplitOptions.RemoveEmptyEntries))
                        {
                            lock (orders) orders.Add(order + ".");
                            string answer = reply(order);
                            // A null reply closes the server side, as if the server had gone away,
                            // and every later order on this socket then fails.
                            if (answer == null) { server.Close(); return; }
                            server.Send(Encoding.ASCII.GetBytes(answer));
                        }
                }
                catch (SocketException) { }
                server.Close();
            }) { IsBackground = true }.Start();
            // The client end goes into an SCN6_SocketCommunication's _socket field, which skips
            // the code's own server start and connect.
            return client;
        }

        /// <summary>
        /// GetField on the runtime type finds no private field that a base class declares; for
        /// those, the test at 310 asks the base type itself.
        /// </summary>
        static void SetField(object target, string name, object value) => target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

        [Fact]
        public void ModifiersReachTheMotionVRAsCylinderValues()
        {
            StartMotionVR();
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal, true));
            Until(() => MotionVR.IsReady());
            // As worked numbers on the 65535 scale, speed 0.02 is 1310.7, logged as 1311. The
            // centred 40959 is 0.125 / 0.2 of 65535, the neutral cylinder size of
            // CylinderSizeStaysWithinTheStroke.
            Until(() => Said("init speed 0.02 (1311)") && Said("cylinders 40959 40959 40959 40959") && Said("init speed 1 (65535)"), 5);
            Assert.True(Player.Commands.Find("MotionVRState/Connected").activeSelf);
            // A platform pitched by 6 degrees, a quarter of its 24-degree amplitude, at the factor 0.25.
            new GameObject("Seat").AddComponent<TransformToMotionMovements>().transform.rotation = Quaternion.Euler(6, 0, 0);
            Until(() => Said("cylinders 37932 37932 43987 43987"), 5);
            Assert.Equal(0.125f, MotionVR.GetModifiers().Pitch, 4);
            Player.Commands.Run("slide Amplitude 0.5");
            // Amplitude 0.5 doubles the offsets from the centre: 40959 − 37932 = 3027 becomes
            // 40959 − 34900 = 6059.
            Until(() => Said("cylinders 34900 34900 47019 47019"), 5);
            // Up on the keypad at the factor 0.5: a heave of 0.5 of the 0.15 m amplitude.
            Player.Commands.Run("toggle ManualControl on");
            Input.HoldKey(KeyCode.KeypadPlus, 1);
            // A heave of 0.5 gives the cylinder size 0.125 + 0.5 × 0.075 = 0.1625, and 0.1625 /
            // 0.2 × 65535 ≈ 53247.
            Until(() => Said("cylinders 53247 53247 53247 53247"), 5);
            Application.Quit();
            Until(() => Engine.HasQuit, 10);
            Assert.True(Said("cylinders 40958 40958 40958 40958") && Said("cylinders 512 512 512 512"));
            Assert.False(Said("CRC wrong"));
        }

        [Fact]
        public void MotionSystemGetsTheLogicalPositionOfAModifier()
        {
            // The seat's control program: a process named ForceSeatPM.
            string program = Path.Combine(Path.GetTempPath(), "svv-tests", "ForceSeatPM");
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            // A copy of /bin/sleep makes a process named ForceSeatPM exist for 60 seconds. Device
            // records it so Dispose kills it.
            File.Copy("/bin/sleep", program, true);
            Device(program, "60");
            // Fresh settings, so that no platform chosen by an earlier test carries over.
            DeviceSettings.Singleton = new DeviceSettings();
            DeviceSettings.Singleton.devices.dynamicPlatform = "motionsystem";
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal));
            Until(() => MotionVR.IsReady(), 5);
            Assert.True(MotionSystems.ForceSeatMI.MotionControlStarted);
            // Pitch 0.5 at the factor 0.25 is 0.125 of the seat's range, 4096 of 32767.
            MotionVR.SendModifiers(new LogicalModifiers(0.5f, -1, 0));
            Support.Frames(1);
            var position = MotionSystems.ForceSeatMI.LastTopTablePosition;
            // Roll goes the same way as pitch: −1 × 0.25 = −0.25 of 32767 is −8191.75, which gives
            // −8192.
            Assert.Equal((4096, -8192, 0), (position.pitch, position.roll, position.heave));
            Application.Quit();
            Until(() => Engine.HasQuit, 5);
            // Quitting stops the seat's motion control.
            Assert.False(MotionSystems.ForceSeatMI.MotionControlStarted);
        }

        [Theory]
        [InlineData("motionvr")]
        [InlineData("motionsystem")]
        public void RetrySearchesAgainOnceTheOptionalSearchTimedOut(string device)
        {
            DeviceSettings.Singleton = new DeviceSettings();
            DeviceSettings.Singleton.devices.dynamicPlatform = device;
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal));
            // GetState is called as a static method of MotionVR_Manager, with no device present
            // yet.
            Until(() => (State)Call(typeof(MotionVR_Manager), "GetState") == State.Searching, 5);
            // The 15 s search cut short: no device came.
            object Field(object target, string name) => target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
            // The search state's private duration is set to 0, so the state machine ends the
            // search on its next update instead of after 15 seconds.
            SetField(Field(Field(MotionVR_Manager.CurrentDynamicPlatformDevice, "_stateMachine"), "_currentState"), "duration", 0f);
            // After the timed-out optional search, the platform is Disabled and does not search
            // again by itself.
            Until(() => (State)Call(typeof(MotionVR_Manager), "GetState") == State.Disabled, 5);
            if (device == "motionvr")
                StartMotionVR();
            else
            {
                // The seat's control program, beside the one another test may still be ending.
                string program = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "svv-tests", "retry")).FullName, "ForceSeatPM");
                File.Copy("/bin/sleep", program, true);
                Device(program, "60");
            }
            // Only the Retry click starts the new search that finds the device started after the
            // timeout.
            Player.Commands.Run("click MotionVRState/Retry");
            Until(() => MotionVR.IsReady());
            Application.Quit();
            Until(() => Engine.HasQuit, 10);
        }

        [Fact]
        public void SurgeReachesTheSCN6ServerBesideTheMotionVR()
        {
            StartMotionVR();
            ListPort("COM9", "/dev/null");
            string project = Support.Project(p =>
            {
                var data = p["projects"][(int)p["currentProject"]]["packageData"];
                // Both platforms are optional, so the detection finds the MotionVR+ and the
                // MotionVR side by side.
                data["motionVR_usage"] = data["motionVRplus_usage"] = (int)Usage.Optionnal;
            });
            // The server where the code starts it, and cmd.exe on the path for its taskkill.
            string server = Path.Combine(project, "Assets", @"StreamingAssets\PlatformsPackage\Devices\SCN6\bin\SCN6_server.exe");
            File.Delete(server);
            File.CreateSymbolicLink(server, Path.Combine(Devices, "SCN6_server.exe"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // This sets PATH the same way as CmdOnPath, but restores it in the finally block below
            // rather than in Dispose.
            Environment.SetEnvironmentVariable("PATH", Devices + ":" + path);
            SCN6_SocketCommunication.ResetLogs();
            // Fresh settings let the detection write MOTIONVRPLUS, which is checked at 242.
            DeviceSettings.Singleton = new DeviceSettings();
            try
            {
                // MotionVR+ found, the device settings name it, and the MotionVR platform runs on.
                Support.Start(project);
                Until(() => MotionVRPlus.IsReady() && MotionVR.IsReady());
                Assert.Equal(DynamicPlatformDevice.MOTIONVRPLUS, DeviceSettings.GetDynamicPlatformDevice());
                // The log is read again on each call, so each check sees the server's latest
                // lines.
                string log() => File.ReadAllText("scn6_server.log");
                Assert.Contains("order INIT_SCN6 COM9 -> OK DONE", log());
                Assert.Contains("order SET_SPEED_SCN6 750 ", log());
                // Per the scaling in ActuatorOrdersAreScaledAndClamped, 750 is speed 0.1 at 7500
                // per unit, and 7500 is the upper clamp.
                Assert.Contains("order SET_SPEED_SCN6 7500 ", log());
                var seat = new GameObject("Seat").AddComponent<TransformToMotionMovements>();
                seat.followSurge = true;
                seat.transform.position = new Vector3(0, 0, 0.035f);
                seat.transform.rotation = Quaternion.Euler(6, 0, 0);
                // A surge of 0.035 is half of 0.07, so the data surge is 0.5 and the order is 0.5
                // × −7000 = −3500; the tilt gives the same cylinders as in the MotionVR test.
                Until(() => log().Contains("order MOVE_SCN6 -3500 ") && Said("cylinders 37932 37932 43987 43987"), 5);
                Until(() => Math.Abs(MotionVRPlus.GetData().Surge - 0.5f) < 1e-4, 5);
                Assert.Equal(0.035f, MotionVRPlus.GetRealData().Surge, 4);
                // The server gone, the next move loses the connection; a new server is started and
                // reached, and the move goes to it.
                Process.GetProcessById(int.Parse(log().Split("(pid ")[1].Split(')')[0])).Kill();
                seat.transform.position = new Vector3(0, 0, 0.07f);
                Until(() => (State)Call(typeof(MotionVRPlus_Manager), "GetState") == State.ConnectionLost, 5);
                // The move to 0.07 gives the full −7000. It only shows up after the code has
                // started and reached a new server.
                Until(() => log().Contains("order MOVE_SCN6 -7000 "), 10);
                Application.Quit();
                Until(() => Engine.HasQuit, 10);
                // Quitting homes the actuator and closes the server, while the MotionVR returns to
                // its 512 position.
                Assert.Contains("order HOMING_MOVE_SCN6 -> OK DONE", log());
                Assert.Contains("SCN6 server closed", log());
                Assert.True(Said("cylinders 512 512 512 512"));
            }
            finally
            {
                // PATH is restored even when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Theory]
        [InlineData("31 32 33 34 35 36 37 38 39", "31C3")]
        [InlineData("AA 02 A0 00 A0 00 A0 00 A0 00", "1F56")]
        public void CrcIsXmodem(string frame, string crc)
        {
            // The frame is given as space-separated hex bytes, and the CRC comes back as four
            // upper-case hex digits.
            Assert.Equal(crc, Call(typeof(DynamicPlatformDevice_MotionVR), "Get_CRC_16_CCITT_XMODEM", frame));
        }

        [Theory]
        [InlineData(0, 0, 0, 0.125f)]
        [InlineData(1, 1, 1, 0.2f)]
        [InlineData(-1, -1, -1, 0.05f)]
        public void CylinderSizeStaysWithinTheStroke(float pitch, float roll, float heave, float size)
        {
            var device = Component<DynamicPlatformDevice_MotionVR>();
            // With both trailing arguments at 1, neutral is 0.125, all modifiers at +1 give 0.2
            // and all at −1 give 0.05, a range of ±0.075.
            Assert.Equal(size, (float)Call(device, "GetCylinderSize", new LogicalModifiers(pitch, roll, heave), 1f, 1f), 4);
        }

        [Theory]
        [InlineData(0.4f, -0.5f, -1f, 0.2f, -0.05f, -0.4f)]
        [InlineData(-0.4f, 0.5f, 1f, -0.1f, 0.1f, 0.3f)]
        public void FactorsFollowTheDirection(float pitch, float roll, float heave, float p, float r, float h)
        {
            var device = Component<DynamicPlatformDevice_MotionVR>();
            (device.FactorFront, device.FactorRear, device.FactorLeft, device.FactorRight, device.FactorBottom, device.FactorTop) = (0.5f, 0.25f, 0.1f, 0.2f, 0.4f, 0.3f);
            var m = device.ApplyFactors(new LogicalModifiers(pitch, roll, heave));
            // Worked cases: pitch 0.4 uses front 0.5 → 0.2 and −0.4 uses rear 0.25 → −0.1. Roll
            // −0.5 uses left 0.1 → −0.05 and 0.5 uses right 0.2 → 0.1. Heave −1 uses bottom 0.4 →
            // −0.4 and 1 uses top 0.3 → 0.3.
            Assert.Equal((p, r, h), (m.Pitch, m.Roll, m.Heave));
        }

        [Theory]
        [InlineData(1.7f, "motionvr", 1f)]
        [InlineData(2.4f, "motionvr", 1f)]
        [InlineData(2.3f, "motionvr", 1 / 3f)]
        [InlineData(2.2f, "motionvr", 0f)]
        [InlineData(2.2f, "motionsystem", 1f)]
        public void LowCeilingsLimitTheHeave(float ceiling, string device, float factor)
        {
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal));
            // MaxHeaveAmplitude is private to the base class, so it is looked up on that type and
            // not on the device's own type.
            typeof(DynamicPlatformDevice_Base).GetField("MaxHeaveAmplitude", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(MotionVR_Manager.CurrentDynamicPlatformDevice, 0.3f);
            // Settings are changed after the start, so GetMaximalHeaveFactor must read the ceiling
            // and device on each call. A motionsystem device keeps the factor 1 at the same 2.2
            // ceiling.
            DeviceSettings.Singleton.room.ceilingHeight = ceiling;
            DeviceSettings.Singleton.devices.dynamicPlatform = device;
            Assert.Equal(factor, (float)Call(typeof(MotionVR_Manager), "GetMaximalHeaveFactor"), 3);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ManualControlAndFlexibleModeExcludeEachOther(bool allowed)
        {
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal, allowed));
            MotionVR_Manager.ManualControlEnabled = true;
            // When manual control is not allowed, setting it to true leaves it false.
            Assert.Equal(allowed, MotionVR_Manager.ManualControlEnabled);
            MotionVR_Manager.FlexibleModeEnabled = true;
            // Turning the flexible mode on turns manual control off.
            Assert.False(MotionVR_Manager.ManualControlEnabled);
            MotionVR_Manager.ManualControlEnabled = true;
            Assert.Equal(allowed, MotionVR_Manager.ManualControlEnabled);
            // When allowed, turning manual control back on turns flexible mode off; when not
            // allowed, flexible mode stays on.
            Assert.Equal(!allowed, MotionVR_Manager.FlexibleModeEnabled);
            // Manual control takes the keypad: up at the factor 0.25.
            Input.HoldKey(KeyCode.KeypadPlus, 1);
            Support.Frames(1);
            // Holding up for a frame gives 1 × 0.25 = 0.25 of heave only under manual control;
            // otherwise the keypad adds nothing.
            Assert.Equal(allowed ? 0.25f : 0f, ((LogicalModifiers)Call(typeof(MotionVR_Manager), "GetLogicalModifierToSend")).Heave);
        }

        [Fact]
        public void FactorPresetTakesThreeSecondsAUnitOfChange()
        {
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal));
            Call(typeof(MotionVR_Manager), "SetFactorPreset", 1f);
            Support.Frames(20, 0.1f);
            // The preset is applied over time by a coroutine that is still running at this point,
            // with the front factor part way toward 1.
            Assert.True((bool)Call(typeof(MotionVR_Manager), "IsPresetCoroutineRunning"));
            Assert.InRange(MotionVR_Manager.FactorFront, 0.85f, 0.95f);
            Support.Frames(5, 0.1f);
            Assert.False((bool)Call(typeof(MotionVR_Manager), "IsPresetCoroutineRunning"));
            // Once the coroutine ends, the factors have reached the preset value.
            Assert.Equal((1f, 1f), (MotionVR_Manager.FactorGlobal, MotionVR_Manager.FactorTop));
        }

        [Theory]
        [InlineData(-1f, -32767f)]
        [InlineData(0f, 0f)]
        [InlineData(0.5f, 16383.5f)]
        [InlineData(1f, 32767f)]
        public void MotionSystemFactorsSpanTheLogicalRange(float modifier, float position)
        {
            // The modifier maps linearly from −1…1 onto the given min…max. For example, 0.5 gives
            // 0.75 of the span: −32767 + 0.75 × 65534 = 16383.5, not rounded.
            Assert.Equal(position, Call(Component<DynamicPlatformDevice_MotionSystem>(), "ApplyMotionSystemFactors", modifier, -32767f, 32767f));
        }

        [Theory]
        [InlineData("ActuatorSpeed", 0.5f, "3750")]
        [InlineData("ActuatorSpeed", 0.01f, "100")]
        [InlineData("ActuatorSpeed", 2f, "7500")]
        [InlineData("ActuatorDelta", 0.5f, "-3500")]
        [InlineData("ActuatorDelta", 2f, "-7000")]
        public void ActuatorOrdersAreScaledAndClamped(string method, float value, string order)
        {
            // Speed is 7500 per unit, clamped to 100…7500 (0.5 → 3750, 0.01 → 75 raised to 100).
            // Delta is −7000 per unit, clamped at −7000 (0.5 → −3500, 2 → −7000).
            Assert.Equal(order, Call(typeof(DynamicSurgeDevice_MotionVRPlus), method, value));
        }

        [Fact]
        public void SCN6OrdersWantOKThenDONE()
        {
            var orders = new List<string>();
            string reply = "OK.DONE.";
            var client = SCN6Server(orders, order => reply);
            var scn6 = new SCN6_SocketCommunication();
            // Injecting the socket skips the server start, so orders go straight to the test
            // server.
            SetField(scn6, "_socket", client);
            var device = Component<DynamicSurgeDevice_MotionVRPlus>();
            SetField(device, "_scn6", scn6);
            // Off the engine's thread, where nothing runs the continuations posted to it.
            bool Wait(Func<Task<bool>> send) => Task.Run(send).Result;

            // An initialization asked twice in a row is sent once.
            Assert.True(Wait(() => scn6.SendData(SCN6_SocketCommunication.MessageType.InitSCN6, "COM9", preventRepeat: true)));
            // The repeated initialization still returns true, but orders at 388 shows it was never
            // sent.
            Assert.True(Wait(() => scn6.SendData(SCN6_SocketCommunication.MessageType.InitSCN6, "COM9", preventRepeat: true)));
            // A speed already sent is skipped.
            Assert.True(Wait(() => (Task<bool>)Call(device, "SendSpeedToActuator", 0.5f)));
            // For a speed equal to the last one sent, SendSpeedToActuator returns null instead of
            // a task.
            Assert.Null(Call(device, "SendSpeedToActuator", 0.5f));
            // 3750 is 0.5 × 7500.
            Assert.Equal(new[] { "INIT_SCN6 COM9.", "SET_SPEED_SCN6 3750." }, orders);
            // Without OK the order fails at once, without waiting for DONE.
            reply = "ERROR.";
            Assert.False(Wait(() => scn6.SendData(SCN6_SocketCommunication.MessageType.MoveSCN6, "-100")));
            // The failure is also kept in FailureHappened.
            Assert.True(scn6.FailureHappened);
            // An initialization that failed is sent again when asked again.
            Assert.NotEqual("", Task.Run(() => scn6.Initialize(9)).Result);
            reply = "OK.DONE.";
            Assert.Equal("", Task.Run(() => scn6.Initialize(9)).Result);
            // The three INIT_SCN6 orders are the first one, the one that got ERROR, and the one
            // that succeeded; the skipped repeat is not among them.
            Assert.Equal(3, orders.Count(o => o == "INIT_SCN6 COM9."));
            // The server gone, each order fails, and none throws.
            reply = null;
            for (int i = 0; i < 4; i++)
                Assert.False(Wait(() => scn6.SendData(SCN6_SocketCommunication.MessageType.MoveSCN6, "-100")));
            client.Close();
        }

        [Fact]
        public void SCN6OrdersWaitingWhenTheConnectionClosesEnd()
        {
            var orders = new List<string>();
            var client = SCN6Server(orders, order => { if (order.StartsWith("MOVE")) Thread.Sleep(300); return "OK.DONE."; });
            // The 2-second receive timeout bounds any read left waiting, so the test cannot hang
            // on it.
            client.ReceiveTimeout = 2000;
            var scn6 = new SCN6_SocketCommunication();
            SetField(scn6, "_socket", client);
            // One move awaits its answer, the other its turn, when the connection closes.
            var moves = new[] { Task.Run(() => scn6.SendData(SCN6_SocketCommunication.MessageType.MoveSCN6, "-100")), Task.Run(() => scn6.SendData(SCN6_SocketCommunication.MessageType.MoveSCN6, "-200")) };
            // This gives the first move time to be sent and wait in its 300 ms delay, while the
            // second waits behind it.
            Thread.Sleep(100);
            Assert.True(Task.Run(() => scn6.Close()).Wait(10000));
            Assert.True(Task.WaitAll(moves, 5000));
            // Close sends CLOSE_SERVER even with the two moves pending.
            Until(() => { lock (orders) return orders.Contains("CLOSE_SERVER."); }, 5, frames: false);
            // A later order is not stuck behind them.
            Assert.True(Task.Run(() => scn6.SendData(SCN6_SocketCommunication.MessageType.MoveSCN6, "-300")).Wait(5000));
        }

        [Fact]
        public void ANewSCN6ConnectionReplacesTheRunningOne()
        {
            ListPort("COM9", "/dev/null");
            // The ListPort link and cmd.exe on PATH let OpenSCN6 pass the port listing and the
            // taskkill before it starts its own server.
            CmdOnPath();
            var orders = new List<string>();
            var scn6 = new SCN6_SocketCommunication();
            SetField(scn6, "_socket", SCN6Server(orders, order => "OK.DONE."));
            Assert.Equal("", Task.Run(() => scn6.Initialize(9)).Result);
            var device = Component<DynamicSurgeDevice_MotionVRPlus>();
            SetField(device, "_scn6", scn6);
            // The running connection is closed, and the new one is kept.
            var opening = Task.Run(() => (Task<string>)Call(device, "OpenSCN6", (ushort)9));
            Until(() => orders.Contains("CLOSE_SERVER."), 5, frames: false);
            // This gives the device time to swap in its new connection after closing the old one.
            Thread.Sleep(500);
            var fresh = Call(device, "GetSCN6");
            Assert.NotNull(fresh);
            Assert.NotSame(scn6, fresh);
            // The new connection's start ends here, so that it reaches no later test's server.
            Task.WaitAny(new Task[] { opening }, 10000);
        }

        [Fact]
        public void TheSCN6ServerIsStartedReachedAndClosed()
        {
            // A started project is needed for Application.streamingAssetsPath.
            Support.Start(Support.Project());
            CmdOnPath();
            SCN6_SocketCommunication.ResetLogs();
            // Orders fail after 1 second without an answer; the check at 466 depends on this.
            var scn6 = new SCN6_SocketCommunication { ReceiveTimeout = 1000 };
            // Off the engine's thread, where nothing runs the continuations posted to it.
            T Wait<T>(Func<Task<T>> run) => Task.Run(run).Result;
            string server = Application.streamingAssetsPath + @"\PlatformsPackage\Devices\SCN6\bin\SCN6_server.exe";
            File.Delete(server);
            // No server where the code starts it: the initialization fails, and the close says what failed.
            Assert.NotEqual("", Wait(() => scn6.Initialize(9)));
            // Both steps of Close fail without a server, and their messages are joined by a
            // newline.
            Assert.Equal("Can't perform homing move.\nCan't close server.", Wait(() => scn6.Close()));
            File.CreateSymbolicLink(server, Path.Combine(Devices, "SCN6_server.exe"));
            // The server started is reached; after a close, another is started and reached.
            Assert.Equal("", Wait(() => scn6.Initialize(9)));
            Assert.Equal("", Wait(() => scn6.Close()));
            // The second Initialize starts a new server, although the object was closed.
            Assert.Equal("", Wait(() => scn6.Initialize(9)));
            Assert.Contains("SCN6 server closed", File.ReadAllText("scn6_server.log"));
            // A server that stops answering fails the order at the end of the receive timeout.
            Process.Start("kill", "-STOP " + File.ReadAllText("scn6_server.log").Split("(pid ").Last().Split(')')[0]).WaitForExit();
            var move = Task.Run(() => scn6.SendData(SCN6_SocketCommunication.MessageType.MoveSCN6, "-100"));
            Assert.True(move.Wait(5000));
            Assert.False(move.Result);
        }

        [Fact]
        public void WithoutADynamicPlatformTheModifiersStayAsGiven()
        {
            DeviceSettings.Singleton = new DeviceSettings();
            DeviceSettings.Singleton.devices.dynamicPlatform = "none";
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal));
            // With no platform, MotionVR_Manager.Awake never runs.
            Assert.DoesNotContain(Support.Log, l => l.Contains("MotionVR_Manager.Awake"));
            MotionVR.SendModifiers(new LogicalModifiers(0.5f, -1, 0));
            var m = (LogicalModifiers)Call(typeof(MotionVR_Manager), "GetLogicalModifierToSend");
            // No factor scales the modifiers: 0.5 and −1 come back as given, where the
            // MotionSystem test turns 0.5 into 0.125.
            Assert.Equal((0.5f, -1f, 0f), (m.Pitch, m.Roll, m.Heave));
        }

        [Fact]
        public void TheMovementOriginIsTheParentsOrigin()
        {
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal));
            var platform = new GameObject("Platform").transform;
            platform.position = new Vector3(0, 1, 2);
            platform.rotation = Quaternion.Euler(6, 0, 0);
            var seat = new GameObject("Seat").AddComponent<TransformToMotionMovements>();
            // With worldPositionStays false, the seat takes the platform's position and rotation
            // unchanged.
            seat.transform.SetParent(platform, false);
            // One frame lets the component set its origin from the parent.
            Support.Frames(1);
            Assert.Equal((platform.position, platform.rotation), (seat.worldOrigin.position, seat.worldOrigin.rotation));
        }

        [Theory]
        [InlineData(6, 0, 0.5f, 0)]
        [InlineData(-6, 0, -0.5f, 0)]
        [InlineData(0, 6, 0, -0.5f)]
        public void TiltsBecomeModifiers(float pitch, float roll, float expectedPitch, float expectedRoll)
        {
            var device = Component<DynamicPlatformDevice_MotionVR>();
            var seat = new GameObject("Seat").transform;
            // Euler's x is pitch and z is roll.
            seat.rotation = Quaternion.Euler(pitch, 0, roll);
            var m = LogicalModifiers.FromTransforms(seat, new GameObject("Origin").transform, device);
            // 6° of pitch gives 0.5 and −6° gives −0.5, while 6° of roll gives −0.5, so roll has
            // the opposite sign. The seat is at the origin, so heave stays 0; the values are
            // rounded to three decimals.
            Assert.Equal((expectedPitch, expectedRoll, 0f), (MathF.Round(m.Pitch, 3), MathF.Round(m.Roll, 3), m.Heave));
        }
    }
}
