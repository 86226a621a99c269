// The motion platforms: MotionVR on its stand-in's pseudo-terminal, MotionSystem through the
// ForceSeatMI stand-in, MotionVR+ through the SCN6 server stand-in; then the rules they rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
    public class MotionTests : IDisposable
    {
        readonly List<Process> _processes = new List<Process>();
        readonly List<string> _output = new List<string>();

        public void Dispose()
        {
            foreach (var p in _processes) { try { p.Kill(); } catch (InvalidOperationException) { } }
            // The SCN6 servers the code started: here its taskkill before each start kills none.
            foreach (var p in Process.GetProcesses())
                try
                {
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
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        static readonly string Devices = Path.Combine(Support.Root, "stubs", "Devices");

        bool Said(string text) { lock (_output) return _output.Any(l => l.Contains(text)); }

        /// <summary>Runs frames at about 60 a second until the condition holds.</summary>
        static void Until(Func<bool> condition, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                Support.Frames(1);
                Thread.Sleep(15);
            }
        }

        /// <summary>Lists a device's port as a serial port of the system (stubs/Devices/serialports.c).</summary>
        static void ListPort(string name, string target)
        {
            string dir = Environment.GetEnvironmentVariable("SERIAL_PORTS_DIR");
            Directory.CreateDirectory(dir);
            string link = Path.Combine(dir, name);
            File.Delete(link);
            File.CreateSymbolicLink(link, target);
        }

        /// <summary>Calls an internal method of an object, or a static one of a type.</summary>
        static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target is Type ? null : target, args);
        }

        static string ProjectWith(string field, int usage) => Support.Project(p => p["projects"][(int)p["currentProject"]]["packageData"][field] = usage);

        [Fact]
        public void ModifiersReachTheMotionVRAsCylinderValues()
        {
            Device("dotnet", Path.Combine(Devices, "bin", "Debug", "net10.0", "Devices.dll") + " motionvr");
            Until(() => Said("motionvr ready"), 10);
            string pty; lock (_output) pty = _output.First(l => l.StartsWith("MotionVR ")).Split(' ')[1];
            ListPort("COM8", pty);
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal));
            Until(() => MotionVR.IsReady());
            Assert.True(Said("init speed 0.02 (1311)") && Said("cylinders 40959 40959 40959 40959") && Said("init speed 1 (65535)"));
            Assert.True(Player.Commands.Find("MotionVRState/Connected").activeSelf);
            // A platform pitched by 6 degrees, a quarter of its 24-degree amplitude, at the factor 0.25.
            new GameObject("Seat").AddComponent<TransformToMotionMovements>().transform.rotation = Quaternion.Euler(6, 0, 0);
            Until(() => Said("cylinders 37932 37932 43987 43987"), 5);
            Assert.Equal(0.125f, MotionVR.GetModifiers().Pitch, 4);
            Player.Commands.Run("slide Amplitude 0.5");
            Until(() => Said("cylinders 34900 34900 47019 47019"), 5);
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
            File.Copy("/bin/sleep", program, true);
            Device(program, "60");
            DeviceSettings.Singleton = new DeviceSettings();
            DeviceSettings.Singleton.devices.dynamicPlatform = "motionsystem";
            Support.Start(ProjectWith("motionVR_usage", (int)Usage.Optionnal));
            Until(() => MotionVR.IsReady(), 5);
            Assert.True(MotionSystems.ForceSeatMI.MotionControlStarted);
            // Pitch 0.5 at the factor 0.25 is 0.125 of the seat's range, 4096 of 32767.
            MotionVR.SendModifiers(new LogicalModifiers(0.5f, -1, 0));
            Support.Frames(1);
            var position = MotionSystems.ForceSeatMI.LastTopTablePosition;
            Assert.Equal((4096, -8192, 0), (position.pitch, position.roll, position.heave));
            Application.Quit();
            Until(() => Engine.HasQuit, 5);
            Assert.False(MotionSystems.ForceSeatMI.MotionControlStarted);
        }

        [Fact]
        public void SurgeReachesTheSCN6Server()
        {
            ListPort("COM9", "/dev/null");
            string project = ProjectWith("motionVRplus_usage", (int)Usage.Optionnal);
            // The server where the code starts it, and cmd.exe on the path for its taskkill.
            string server = Path.Combine(project, "Assets", @"StreamingAssets\PlatformsPackage\Devices\SCN6\bin\SCN6_server.exe");
            File.Delete(server);
            File.CreateSymbolicLink(server, Path.Combine(Devices, "SCN6_server.exe"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Devices + ":" + path);
            SCN6_SocketCommunication.ResetLogs();
            // A MotionVR platform beside the seat, so TransformToMotionMovements has one to follow.
            DeviceSettings.Singleton = new DeviceSettings();
            DeviceSettings.Singleton.devices.dynamicPlatform = "motionvr_fd";
            try
            {
                Support.Start(project);
                Until(() => MotionVRPlus.IsReady());
                string log() => File.ReadAllText("scn6_server.log");
                Assert.Contains("order INIT_SCN6 COM9 -> OK DONE", log());
                Assert.Contains("order SET_SPEED_SCN6 750 ", log());
                Assert.Contains("order SET_SPEED_SCN6 7500 ", log());
                var seat = new GameObject("Seat").AddComponent<TransformToMotionMovements>();
                seat.followSurge = true;
                seat.transform.position = new Vector3(0, 0, 0.035f);
                Until(() => log().Contains("order MOVE_SCN6 -3500 "), 5);
                Until(() => Math.Abs(MotionVRPlus.GetData().Surge - 0.5f) < 1e-4, 5);
                Assert.Equal(0.035f, MotionVRPlus.GetRealData().Surge, 4);
                // The server gone, the next move loses the connection; a new server is started and
                // reached, and the move goes to it.
                Process.GetProcessById(int.Parse(log().Split("(pid ")[1].Split(')')[0])).Kill();
                seat.transform.position = new Vector3(0, 0, 0.07f);
                Until(() => (State)Call(typeof(MotionVRPlus_Manager), "GetState") == State.ConnectionLost, 5);
                Until(() => log().Contains("order MOVE_SCN6 -7000 "), 10);
                Application.Quit();
                Until(() => Engine.HasQuit, 10);
                Assert.Contains("order HOMING_MOVE_SCN6 -> OK DONE", log());
                Assert.Contains("SCN6 server closed", log());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
