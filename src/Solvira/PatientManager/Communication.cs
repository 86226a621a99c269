/*
 * Connects the app to a Socket.IO server at EntryPoint, sending the project's module ID as a query
 * parameter, and bridges its messages to static UnityEvents and to GPv3 parameters. Incoming
 * payloads go through Encryption.Decrypt and are parsed as JSON. The first element of their
 * "content" array supplies name/value pairs, which SetParameterType converts according to each
 * parameter's constraint type. Outgoing calls serialize their arguments with Newtonsoft, encrypt
 * them and emit them, and do nothing until Initialize has created a connected client.
 * CommunicationEtablished turns true only after the first initialize message has been handled.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SocketIOClient;
using UnityEngine;
using UnityEngine.Events;
using Solvira.Tools;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Solvira.PatientManager
{
    public class Communication
    {
        /// <summary>
        /// Written only by the "parameter@initialize" handler and never reset, so it stays false if
        /// the socket connects but that message never arrives or fails to decrypt.
        /// </summary>
        public static bool CommunicationEtablished => _communicationEtablished;

        /// <summary>
        /// Read only when Initialize builds the client, so a change made after that has no effect.
        /// </summary>
        public static string EntryPoint = "http://localhost:3004/";
        /// <summary>
        /// Null until Initialize gets past the module ID check; every send path checks it for null
        /// and for Connected before emitting.
        /// </summary>
        protected static SocketIOClient.SocketIO socketClient;
        private static bool _communicationEtablished = false;

        /// <summary>
        /// OnInitialization fires once per initialize message after all parameters are applied, and
        /// OnParametersUpdate fires after a whole update batch.
        /// </summary>
        public static UnityEvent OnInitialization = new UnityEvent();
        public static UnityEvent OnParametersUpdate = new UnityEvent();
        
        /// <summary>
        /// Raised once per key in an update batch with that key's name, only when its value was
        /// applied without throwing.
        /// </summary>
        public static UnityEventString OnParameterUpdate = new UnityEventString();
        
        /// <summary>
        /// Callback called when the user clicks on the "Play" button.
        /// </summary>
        public static UnityEvent OnPlay = new UnityEvent();
        /// <summary>
        /// Callback called when the user clicks on the "Pause" button.
        /// </summary>
        public static UnityEvent OnPause = new UnityEvent();
        /// <summary>
        /// Callback called when the user clicks on the "Stop" button.
        /// </summary>
        public static UnityEvent OnStop = new UnityEvent();
        /// <summary>
        /// Callback called when the user clicks on the "Quit" button.
        /// </summary>
        public static UnityEvent OnQuit = new UnityEvent();
        /// <summary>
        /// Callback called when the user clicks on the "Recenter" button.
        /// </summary>
        public static UnityEvent OnRecenter = new UnityEvent();

        /// <summary>
        /// Concrete non-generic subclass so Unity can serialize the string event.
        /// </summary>
        [Serializable]
        public class UnityEventString : UnityEvent<string> {}

        /// <summary>
        /// Async void, so callers cannot await the connection; ConnectAsync completes after this
        /// method has returned to them.
        /// </summary>
        internal static async void Initialize()
        {
            SolviraPackageDebug.LogWarning("Initialize Patient manager communication");

            // Runs before the module ID check, so GPv3 is initialized even when no client is
            // created.
            GPv3.Initialize(false);
            
            try
            {
                // A missing project or missing build data gives null, which is handled like an
                // empty ID.
                string moduleID = Projects.GetProject()?.buildData?.moduleID;
                if (string.IsNullOrEmpty(moduleID))
                {
                    SolviraPackageDebug.LogError("Initialization failed", Projects.GetProject() == null ? "Null project" : "ModuleID not set");
                    // Thrown only to reach the catch below, which logs and returns with
                    // socketClient left unset.
                    throw new NullReferenceException();
                }
                socketClient = new SocketIOClient.SocketIO(EntryPoint, new SocketIOOptions()
                {
                    Query = new []{new KeyValuePair<string, string>("moduleID", moduleID)}
                });
            }
            catch (Exception e)
            {
                SolviraPackageDebug.LogError("Can't connect with the Patient manager");
                return;
            }
            
            socketClient.OnConnected += (sender, e) => { SolviraPackageDebug.Log("Communication etablished", "", "Callback", "GPv3"); };
            // Logs every incoming event name with its payload, for diagnostics.
            socketClient.OnAny((eventName, response) => { SolviraPackageDebug.Log("OnAny (" + eventName + ")", response.ToString(), "Callback", "GPv3"); });

            // socket.io calls the parameter handlers on its own thread: their work is posted to the
            // main thread, so it falls between frames and not within the menu's Update.
            var mainThread = System.Threading.SynchronizationContext.Current;
            socketClient.On("parameter@initialize", response => mainThread.Post(_ =>
            {
                // Decryption, parsing or a missing "content" fails outside the try, which skips
                // OnInitialization and leaves CommunicationEtablished false.
                var result = ObtainRawResult(response);
                try
                {
                    // Content must be an array whose first element is an object; for example
                    // [{"speed":2}] sets "speed" from 2.
                    var element = result[0];
                    foreach (var item in element.EnumerateObject())
                    {
                        // Each item has its own try, so one bad value does not stop the remaining
                        // parameters.
                        try { SetParameterType(item.Name, item.Value); }
                        catch (Exception e) { Debug.Log(e.ToString()); }
                    }
                }
                catch (Exception e) { Debug.LogException(e); }
                // Fires even when reading the element failed inside the try above.
                OnInitialization.Invoke();
                _communicationEtablished = true;
            }, null));
            
            socketClient.On("parameter@update", response => mainThread.Post(_ =>
            {
                // No try around this read, so a malformed payload throws out of the posted
                // callback and OnParametersUpdate is skipped.
                var content = ObtainRawResult(response)[0];
                foreach (var item in content.EnumerateObject())
                {
                    try
                    {
                        SetParameterType(item.Name, item.Value);
                        OnParameterUpdate.Invoke(item.Name);
                    }
                    catch (Exception e) { Debug.Log(e.ToString()); }
                }
                OnParametersUpdate.Invoke();
            }, null));
            
            // Action events are not posted to mainThread, so their listeners run on the socket's
            // thread.
            socketClient.On("action@play", response => OnPlay.Invoke());
            socketClient.On("action@pause", response => OnPause.Invoke());
            socketClient.On("action@stop", response => OnStop.Invoke());
            socketClient.On("action@quit", response => OnQuit.Invoke());
            socketClient.On("action@recenter", response => OnRecenter.Invoke());
            
            // Handlers are registered before connecting, so messages sent right after connection
            // find a handler.
            await socketClient.ConnectAsync();
        }

        /// <summary>
        /// Reads the response's first argument as a string and decrypts it (Decrypt returns text
        /// wrapped in braces as it is). It then parses the JSON and returns the "content" property,
        /// throwing if that property is absent.
        /// </summary>
        private static JsonElement ObtainRawResult(SocketIOResponse response)
        {
            string encryptedMessage = response.GetValue(0).GetString();
            string message = Encryption.Decrypt(encryptedMessage);
            JsonElement answer = JsonSerializer.Deserialize<JsonElement>(message);
            return answer.GetProperty("content");
        }

        public delegate object[] Function();

        /// <summary>
        /// action() runs even when not connected, because Send checks the connection only
        /// afterwards.
        /// </summary>
        public static async Task Send(string eventName, Function action)
        {
            await Send(eventName, action());
        }
        
        /// <summary>
        /// Serializes the whole params array, so Send("x", a, b) emits one encrypted string holding
        /// [a,b], and a call with no data sends "[]".
        /// </summary>
        public static async Task Send(string eventName, params object[] data)
        {
            string message = JsonConvert.SerializeObject(data);
            if (socketClient == null) return;
            if (socketClient.Connected == false) return;
            await socketClient.EmitAsync(eventName, new []{Encryption.Encrypt(message)});
        }

        public static async void UpdateAllParameters() { await Send("parameter@update", GPv3.GetParameterTuples()); }

        /// <summary>
        /// Sends one JSON object wrapped in the params array; keys "a" and "b" with values 1 and 2
        /// give [{"a":1,"b":2}].
        /// </summary>
        public static async void UpdateParameters(params string[] parametersKeys)
        {
            if (socketClient == null) return;
            if (socketClient.Connected == false) return;
            // group_result is a shared buffer, and a repeated key overwrites its earlier entry.
            // Send serializes it before its first await, so the next call's Clear cannot alter a
            // message already built.
            group_result.Clear();
            for (int i = 0; i < parametersKeys.Length; ++i)
                group_result[parametersKeys[i]] = GPv3.GetParameterTuple(parametersKeys[i]).Value;
            await Send("parameter@update", group_result);
        }

        public static async void UpdateAllResults() { await Send("result@update", GPv3.GetResultTuples()); }

        /// <summary>
        /// Same as UpdateParameters, but reads result tuples and emits "result@update".
        /// </summary>
        public static async void UpdateResults(params string[] resultsKeys)
        {
            if (socketClient == null) return;
            if (socketClient.Connected == false) return;
            group_result.Clear();
            for (int i = 0; i < resultsKeys.Length; ++i)
                group_result[resultsKeys[i]] = GPv3.GetResultTuple(resultsKeys[i]).Value;
            await Send("result@update", group_result);
        }

        /// <summary>
        /// Same payload as UpdateResults, emitted as "result@append".
        /// </summary>
        public static async void AppendResults(params string[] resultsKeys)
        {
            if (socketClient == null) return;
            if (socketClient.Connected == false) return;
            group_result.Clear();
            for (int i = 0; i < resultsKeys.Length; ++i)
                group_result[resultsKeys[i]] = GPv3.GetResultTuple(resultsKeys[i]).Value;
            await Send("result@append", group_result);
        }

        public static async void ClearResults(params string[] resultsKeys)
        {
            if (socketClient == null) return;
            if (socketClient.Connected == false) return;
            // Clone returns object, so the key array becomes a single params element: keys "k1"
            // and "k2" are sent as [["k1","k2"]].
            await Send("result@clear", resultsKeys.Clone());
        }

        public static async void GenerateNewSession() { await Send("action@session.generate"); }
        
        /// <summary>
        /// The flag becomes the single array element, sent as [true] or [false].
        /// </summary>
        public static async void SetGenerateSessionAtEnd(bool value) { await Send("action@session.generateSessionAtEnd", value); }

        /// <summary>
        /// Reused by UpdateParameters, UpdateResults and AppendResults.
        /// </summary>
        protected static Dictionary<string, object> group_result = new Dictionary<string, object>();

        /// <summary>
        /// The runtime type of the parameter's constraint selects the JsonElement reader. A
        /// mismatch, such as 2.5 for an int, throws to the caller's per-item catch, and types other
        /// than the five listed are ignored.
        /// </summary>
        protected static void SetParameterType(string key, JsonElement element)
        {
            Type type = GPv3.GetParameterConstraint(key).GetType();

            if (type == null) return;
            if (type == typeof(int)) { GPv3.SetParameter(key, element.GetInt32()); return; }
            if (type == typeof(float)) { GPv3.SetParameter(key, element.GetSingle()); return; }
            if (type == typeof(string)) { GPv3.SetParameter(key, element.GetString()); return; }
            if (type == typeof(bool)) { GPv3.SetParameter(key, element.GetBoolean()); return; }
            if (type == typeof(object))
            {
                string value = element.GetRawText();
                // Without a target type, Newtonsoft gives a JObject or JArray for structured JSON
                // and a primitive for scalars.
                GPv3.SetParameter(key, JsonConvert.DeserializeObject(value));
            }
        }
    }
}
