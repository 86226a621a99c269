// The motion platforms: MotionVR on its stand-in's pseudo-terminal, MotionSystem through the
// ForceSeatMI stand-in, MotionVR+ through the SCN6 server stand-in; then the rules they rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            File.WriteAllLines("/tmp/mvr-out.txt", _output.Concat(new[]{"----"}).Concat(Support.Log));
            foreach (var p in _processes) { try { p.Kill(); } catch (InvalidOperationException) { } }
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
            MotionVR.SendModifiers(new LogicalModifiers(0.5f, 0, 0));
            Until(() => Said("cylinders 37932 37932 43987 43987"), 5);
            Assert.Equal(0.125f, MotionVR.GetModifiers().Pitch);
            Application.Quit();
            Until(() => Engine.HasQuit, 10);
            Assert.True(Said("cylinders 40958 40958 40958 40958") && Said("cylinders 512 512 512 512"));
            Assert.False(Said("CRC wrong"));
        }
    }
}
