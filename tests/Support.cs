// Shared test helpers: a copy of the project data to run against, frames, and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Tests
{
    public static class Support
    {
        /// <summary>The checkout's root folder.</summary>
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SVV.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Settings files go to a folder of the test run, not the user's.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // The folder must exist, or GetFolderPath answers an empty path.
            string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "svv-tests", "data")).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Debug.messageLogged += (text, stack, type) => { lock (Log) Log.Add(text); };
            // Serial-port timeouts and socket.io retries run on the thread pool, which what earlier
            // tests left running keeps busy.
            ThreadPool.SetMinThreads(64, 64);
        }

        /// <summary>What the engine logged since the last Start.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// A copy of the project data (Assets and SolviraData) in a new folder, whose projects run
        /// behind the licence check; edit changes the projects file before it is written.
        /// </summary>
        public static string Project(Action<JObject> edit = null, bool licence = false)
        {
            string dir = Path.Combine(Path.GetTempPath(), "svv-tests", Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Root, "Assets"), Path.Combine(dir, "Assets"));
            Copy(Path.Combine(Root, "SolviraData"), Path.Combine(dir, "SolviraData"));
            string file = Path.Combine(dir, "Assets", "Resources", "Solvira", "SolviraProjects.json");
            var projects = JObject.Parse(File.ReadAllText(file));
            if (!licence)
                foreach (JObject p in projects["projects"])
                    p["licenseData"] = new JObject { ["useSolviraLicenseKey"] = false, ["otherLicenseKey"] = new JObject { ["ID"] = -1 } };
            edit?.Invoke(projects);
            File.WriteAllText(file, projects.ToString());
            return dir;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>Starts the player on a project copy, as its Main does, without the frame loop.</summary>
        public static void Start(string project, int displays = 1, string scene = null)
        {
            lock (Log) Log.Clear();
            // The last run's link to the patient-management software stops retrying.
            if (typeof(Solvira.PatientManager.Communication).GetField("socketClient", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) is SocketIOClient.SocketIO client)
                client.Options.Reconnection = false;
            // The settings load once a process: a test's language change must not reach the next.
            I2.Loc.LocalizationManager.CurrentLanguage = null;
            // Each run has its own settings files.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(project, "data")).FullName);
            Player.Program.Start(project, displays, scene);
        }

        /// <summary>Runs frames at about 60 a second until done or the time is up; tells whether done.</summary>
        public static bool Until(Func<bool> done, double seconds = 20, bool frames = true)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                if (frames) Frames(1);
                Thread.Sleep(15);
            }
            return done();
        }

        /// <summary>Runs frames of the given length.</summary>
        public static void Frames(int count, float deltaTime = 1f / 60)
        {
            for (int i = 0; i < count && !Engine.HasQuit; i++) Engine.Frame(deltaTime);
        }
    }
}
