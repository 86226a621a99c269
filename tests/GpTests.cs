/*
 * Tests the player's link to a Node.js server run as a child process, and the typed parameter
 * store behind that link. Gp binds port 0 to find a free port and writes the given parameters to a
 * temporary JSON file. It then starts server.js with that file and port, collects every stdout
 * line on its own thread for Has to poll, and sends commands through Type. Probe reaches
 * Communication's members to inject received values directly, or to drop a socket left from an
 * earlier test. Tests that change constraints call GPv3.Initialize(true) before and after, since
 * the store is static and shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Solvira.PatientManager;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class GpTests
    {
        /// <summary>The GP stand-in on a free port, its output kept and its input open.</summary>
        sealed class Gp : IDisposable
        {
            /// <summary>
            /// The node process. Dispose kills it and waits for it to exit.
            /// </summary>
            readonly Process _node;
            /// <summary>
            /// The reader thread writes this list and Has reads it, so both lock on the list
            /// itself.
            /// </summary>
            public readonly List<string> Lines = new List<string>();
            public readonly int Port;

            /// <summary>
            /// Any object is serialized to JSON in a temporary file, whose path is server.js's
            /// first argument. The constructor fails the test if "listening on &lt;port&gt;" is not
            /// printed within 10 seconds.
            /// </summary>
            public Gp(object parameters)
            {
                // Port 0 makes the OS pick a free loopback port. Reading LocalEndpoint and then
                // stopping releases that number, so node can bind it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                string file = Path.GetTempFileName();
                File.WriteAllText(file, JsonSerializer.Serialize(parameters));
                // Stdin is redirected for Type and stdout for the reader thread, and
                // UseShellExecute must be false for either redirection to work. server.js is
                // resolved against stubs/gp under Support.Root.
                _node = Process.Start(new ProcessStartInfo("node", $"server.js {file} --port {Port}")
                {
                    WorkingDirectory = Path.Combine(Support.Root, "stubs", "gp"),
                    RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
                });
                // A thread of its own: the thread pool may be busy with what earlier tests left running.
                new Thread(() => { string line; while ((line = _node.StandardOutput.ReadLine()) != null) lock (Lines) Lines.Add(line); }) { IsBackground = true }.Start();
                // Dispose runs before failing, so a node process that started but never printed
                // the line is not left running.
                if (!SpinWait.SpinUntil(() => Has("listening on " + Port), 10000)) { Dispose(); Assert.Fail("stubs/gp did not start (npm ci there?)"); }
            }

            /// <summary>
            /// This is a substring match over every line seen so far, so a message counts from the
            /// moment it is printed, whatever follows it.
            /// </summary>
            public bool Has(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
            /// <summary>
            /// Writes one command line to node's stdin, such as "update rotationSpeed 12" or "quit"
            /// in the tests below.
            /// </summary>
            public void Type(string line) => _node.StandardInput.WriteLine(line);
            /// <summary>
            /// WaitForExit after Kill ensures the process is gone before the next test picks a
            /// port.
            /// </summary>
            public void Dispose() { _node.Kill(); _node.WaitForExit(); }
        }

        /// <summary>Runs frames until done, as the player's loop does while socket.io works.</summary>
        static void Until(Func<bool> done) => Assert.True(Support.Until(done), "timed out");

        /// <summary>
        /// Derives from Communication only so that test code can call its static SetParameterType
        /// and reach socketClient.
        /// </summary>
        class Probe : Communication
        {
            /// <summary>
            /// Parses the JSON and stores the root element under the key, as a received value would
            /// be stored. The tests below show it converts the value to the constraint's declared
            /// type.
            /// </summary>
            public static void Set(string key, string json) => SetParameterType(key, JsonDocument.Parse(json).RootElement);
            /// <summary>The last run's link stops retrying and is forgotten.</summary>
            public static void Forget() { if (socketClient != null) socketClient.Options.Reconnection = false; socketClient = null; }
        }

        [Fact]
        public void WithoutModuleIdTheLinkIsNotStartedAndNothingThrows()
        {
            // Clears any link from an earlier test, so this run starts with no socket.
            Probe.Forget();
            Support.Start(Support.Project(p => p["projects"][0]["buildData"]["moduleID"] = ""));
            Support.Frames(2);
            // Two frames with an empty moduleID must log no NullReferenceException and must not
            // quit the engine.
            Assert.DoesNotContain(Support.Log, l => l.Contains("NullReferenceException"));
            Assert.False(Engine.HasQuit);
        }

        [Fact]
        public void AnUnreadableAngleListIsEmptyAndTheOtherParametersApply()
        {
            Support.Start(Support.Project());
            GPv3.Initialize(true);
            // Declaring headAngles as int means the list value cannot be read as angles.
            GPv3.GetParameterConstraint("headAngles").type = "int";
            Probe.Set("inclinaisonMode", "true");
            Probe.Set("headAngleTolerance", "6.5");
            // Invoking the event directly runs the same listeners a server initialization would,
            // without any socket.
            Communication.OnInitialization.Invoke();
            Support.Frames(2);
            // The bad list ends up empty, while the two values set above still reach Variables and
            // the waiting panel is still hidden.
            Assert.Empty(Variables.Instance.headAngles);
            Assert.True(Variables.Instance.modeInclinaison);
            Assert.Equal(6.5f, Variables.Instance.headAngleTolerance);
            Assert.False(Variables.Instance.transform.Find("WaitingPanel").gameObject.activeSelf);
            GPv3.Initialize(true);
        }

        [Fact]
        public void InitializationFillsTheStoreAndResultsReachTheServer()
        {
            using var gp = new Gp(new { angles = new[] { -7, 7, 3 }, inclinaisonMode = false, rotationSpeed = 30 });
            // Points the link at the chosen port. The finally block restores the address the other
            // tests use.
            Communication.EntryPoint = $"http://localhost:{gp.Port}/";
            // Which threads read the parameters: the menu's Update writes them back on the main thread.
            var threads = new List<int>();
            // Records the managed thread id each time either event fires.
            UnityEngine.Events.UnityAction seen = () => threads.Add(Environment.CurrentManagedThreadId);
            Communication.OnInitialization.AddListener(seen);
            Communication.OnParametersUpdate.AddListener(seen);
            try
            {
                Support.Start(Support.Project());
                var waiting = Variables.Instance.transform.Find("WaitingPanel").gameObject;
                // The waiting panel hides once initialization has been handled.
                Until(() => !waiting.activeSelf);
                // The server prints the moduleID it received when the client connects.
                Assert.True(gp.Has("connected: moduleID vvs"));
                Assert.Equal(new[] { -7f, 7f, 3f }, Variables.Instance.inputAngles);
                Assert.Equal(30f, GPv3.GetParameter<float>("rotationSpeed"));

                Variables.Instance.angleResult.Add(new[] { 1.5f, -2f });
                Variables.Instance.SendResultsToGP();
                // The result list is sent as JSON on the result@update event, and the server
                // echoes it to stdout.
                Until(() => gp.Has("received result@update: [{\"angleResult\":[[1.5,-2.0]]}]"));

                gp.Type("update rotationSpeed 12");
                Until(() => GPv3.GetParameter<float>("rotationSpeed") == 12f);
                // Exactly two entries, one for initialization and one for the update, and both on
                // the test's thread, which is the one running frames.
                Assert.Equal(new[] { Environment.CurrentManagedThreadId, Environment.CurrentManagedThreadId }, threads);
                gp.Type("quit");
                // The server's quit command must end the engine.
                Until(() => Engine.HasQuit);
            }
            finally
            {
                // Listeners are removed so later tests do not append to this test's list.
                Communication.EntryPoint = "http://localhost:3004/";
                Communication.OnInitialization.RemoveListener(seen);
                Communication.OnParametersUpdate.RemoveListener(seen);
            }
        }

        [Fact]
        public void ParametersKeepTheirDeclaredTypes()
        {
            Support.Start(Support.Project());
            GPv3.Initialize(true);
            GPv3.SetParameter("modes", 1);
            // modes holds an int. Reading it as float and writing an int into the float RFTAngle
            // both throw InvalidTypeException, and an unknown name throws
            // InvalidParameterException.
            Assert.Equal(1, GPv3.GetParameter<int>("modes"));
            Assert.Equal(18f, GPv3.GetValue<float>("RFTAngle"));
            Assert.Throws<InvalidTypeException>(() => GPv3.GetParameter<float>("modes"));
            Assert.Throws<InvalidTypeException>(() => GPv3.SetParameter("RFTAngle", 18));
            Assert.Throws<InvalidParameterException>(() => GPv3.GetParameter<int>("nope"));
            // modes is a parameter, not a result, so SetResult rejects it. angleResult is accepted
            // below.
            Assert.Throws<InvalidParameterException>(() => GPv3.SetResult<object>("modes", null));
            GPv3.GetParameterConstraint("imageIndex").@default = null;
            Assert.Throws<NullReferenceException>(() => GPv3.GetParameter<int>("imageIndex"));
            GPv3.SetResult<object>("angleResult", new[] { 1f });
            Assert.Equal(new[] { 1f }, GPv3.GetResultTuples()["angleResult"]);
            Assert.Equal("Rotation speed", GPv3.GetName("rotationSpeed"));
            // rotationSpeed carries an angular speed unit, while modes falls back to Custom.
            Assert.Equal(Solvira.PatientManager.Settings.Units.Speed_angular, GPv3.GetUnit("rotationSpeed"));
            Assert.Equal(Solvira.PatientManager.Settings.Units.Custom, GPv3.GetUnit("modes"));
            GPv3.Initialize(true);
        }

        /// <summary>
        /// Assert.Equal on objects uses Equals, so each row passes only if the stored value has
        /// exactly the declared CLR type. For example, 1 stored as a float would not equal the int
        /// 1.
        /// </summary>
        [Theory]
        [InlineData("int", "1", 1)]
        [InlineData("float", "-12.5", -12.5f)]
        [InlineData("bool", "true", true)]
        [InlineData("string", "\"x\"", "x")]
        public void ReceivedValuesAreReadAsTheDeclaredType(string type, string json, object expected)
        {
            Support.Start(Support.Project());
            GPv3.Initialize(true);
            GPv3.GetParameterConstraint("imageIndex").type = type;
            Probe.Set("imageIndex", json);
            Assert.Equal(expected, GPv3.GetParameterTuple("imageIndex").Value);
            GPv3.Initialize(true);
        }

        [Fact]
        public void ReceivedObjectsAndWrongValues()
        {
            Support.Start(Support.Project());
            GPv3.Initialize(true);
            Probe.Set("angles", "[1,2]");
            // A JSON array stays an object that Newtonsoft serializes back to the same text.
            Assert.Equal("[1,2]", Newtonsoft.Json.JsonConvert.SerializeObject(GPv3.GetParameter<object>("angles")));
            // A string for the int parameter modes throws InvalidOperationException, the exception
            // JsonElement raises when its ValueKind does not match the requested type. An unknown
            // key throws KeyNotFoundException.
            Assert.Throws<InvalidOperationException>(() => Probe.Set("modes", "\"x\""));
            Assert.Throws<KeyNotFoundException>(() => Probe.Set("nope", "1"));
            // Decrypt returns plain JSON unchanged and reverses Encrypt.
            Assert.Equal("{\"a\":1}", Encryption.Decrypt("{\"a\":1}"));
            Assert.Equal("[1]", Encryption.Decrypt(Encryption.Encrypt("[1]")));
        }
    }
}
