/*
 * Runs and talks to an external SCN6 server process over a local TCP socket. Initialize kills any
 * earlier copy of the server executable, starts a new one on the first free port from 20000,
 * connects on the loopback address and sends the INIT order. Each later order goes through
 * SendData, which writes an ASCII command ending in '.' and expects an OK reply followed by DONE.
 * Ordinary orders are serialised by a one-slot semaphore, while forced orders, as sent by Close,
 * skip it and the cancel flag. State moves from Disconnected to Searching while the server starts,
 * to Initialization while INIT is pending, and to Running once it succeeds.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Solvira.Device.Platform.Internal.MotionVRPlus
{
    public class SCN6_SocketCommunication
    {
        public bool verbose = false;
        /// <summary>
        /// Applied to the socket in milliseconds once connected. A Receive that waits longer
        /// throws, and WaitMessage treats that as an empty reply.
        /// </summary>
        public uint ReceiveTimeout { get; set; } = 10000;
        public uint SendTimeout { get; set; } = 1000;

        private Socket _socket;
        /// <summary>
        /// Bytes read per Receive. One read can hold several '.'-terminated replies, which
        /// WaitMessage splits.
        /// </summary>
        private const int _messageSize = 128;
        /// <summary>
        /// First port tried; GetAvailablePort scans upward from here.
        /// </summary>
        private ushort _startPort = 20000;
        private bool _failureHappened;
        public State State { get { return _state; } }
        public bool FailureHappened { get { return _failureHappened; } }
        /// <summary>
        /// Close sets this so sends still waiting on the semaphore give up once they get it.
        /// Initialize clears it.
        /// </summary>
        private bool _cancelAllPendingTasks;

        private State _state = State.Disconnected;
        /// <summary>
        /// Relative path handed to the server as its log file and removed by ResetLogs.
        /// </summary>
        private static string _outputFilePath = "scn6_server.log";
        private bool _useStreamingAssets = true;
        /// <summary>
        /// Resolved under Application.streamingAssetsPath while _useStreamingAssets is set. Its
        /// last path segment is also the image name killed before each launch.
        /// </summary>
        private string _scn6ServerPath = $"PlatformsPackage\\Devices\\SCN6\\bin\\SCN6_server.exe";
        private MessageType? _lastOrder;
        private bool _lastDataReturn;

        #region MessageType declaration
        /// <summary>
        /// Only the text keyword built in SendData goes on the wire, not these integer values.
        /// </summary>
        public enum MessageType : int
        {
            InitSCN6 = 0,
            OpenSCN6 = 1,
            CloseSCN6 = 2,
            MoveSCN6 = 3,
            MoveBlockingSCN6 = 4,
            StopMoveSCN6 = 5,
            HomingMoveSCN6 = 6,
            SetSpeedSCN6 = 7,
            SetAccelSCN6 = 8,
            CloseServer = 9
        }
        private enum Status : int
        {
            Sending,
            WaitingOK,
            WaitingResult,
            ResultDone,
            ResultFailed
        }
        #endregion

        // Forced orders read replies beside a pending one, so the queue is shared between threads.
        private ConcurrentQueue<string> _pendingReceivedMessages = new ConcurrentQueue<string>();
        /// <summary>
        /// Created with no free slot and released once in the constructor, so it acts as a lock
        /// that one non-forced send holds at a time.
        /// </summary>
        private SemaphoreSlim _sendSemaphore = new SemaphoreSlim(0, 1);


        public SCN6_SocketCommunication()
        {
            _sendSemaphore.Release();
        }

        #region Public methods
        /// <summary>
        /// Returns an empty string on success or a readable error. A socket kept from an earlier
        /// run is reused without starting a server. For comPort 3 the wire message is "INIT_SCN6
        /// COM3.".
        /// </summary>
        public async Task<string> Initialize(ushort comPort)
        {
            _cancelAllPendingTasks = false;
            _state = State.Disconnected;
            _failureHappened = false;
            if (_socket == null)
            {
                var connectionFailureMsg = await ConnectServer();
                if (connectionFailureMsg != "")
                    return connectionFailureMsg;
            }
            _state = State.Initialization;
            // preventRepeat makes a second InitSCN6 in a row, after one that succeeded, return true
            // without sending anything.
            if (!await SendData(MessageType.InitSCN6, $"COM{comPort}", preventRepeat: true))
            {
                // A refused INIT leaves the socket open in Searching state, so a later Initialize
                // retries without relaunching the server.
                _state = State.Searching;
                return $"Can't initialize server, see more in \"{_outputFilePath} \" file.";
            }

            _state = State.Running;
            return "";
        }

        public async Task<string> Close(bool emergency = false)
        {
            string returnString = "";
            _cancelAllPendingTasks = true;
            await Task.Delay(10);
            // An emergency close stops motion where it is; a normal close sends the homing order
            // instead. Either way CLOSE_SERVER follows, and failure texts are joined with a
            // newline.
            if (emergency)
            {
                if (!await SendData(MessageType.StopMoveSCN6, force: true))
                    returnString += "Can't stop move.";
            }
            else
            {
                if (!await SendData(MessageType.HomingMoveSCN6, force: true))
                    returnString += "Can't perform homing move.";
            }
            if (!await SendData(MessageType.CloseServer, force: true))
                returnString += (returnString.Length > 0 ? "\n" : "") + "Can't close server.";
            // Always closes the socket, even when the stop or homing order failed; the next
            // Initialize starts and connects a server again.
            await Task.Run(() => { _socket?.Close(); _socket = null; });
            return returnString;
        }

        public async Task<bool> SendData(MessageType messageType, string additional = "", bool force = false, bool preventRepeat = false)
        {
            if (!force)
            {
                // Uses the last order and result of any caller, not only of this message type's
                // last call; a failed one is sent again.
                if (preventRepeat && _lastOrder == messageType && _lastDataReturn)
                    return _lastDataReturn;
                await _sendSemaphore.WaitAsync();
                if (_cancelAllPendingTasks)
                {
                    _sendSemaphore.Release();
                    return false;
                }
            }
            // Recorded before sending, so a failed order still counts as the last one.
            _lastOrder = messageType;
            string sentMsg;
            switch (messageType)
            {
                case MessageType.InitSCN6:
                    sentMsg = $"INIT_SCN6 {additional}";
                    break;
                case MessageType.OpenSCN6:
                    sentMsg = $"OPEN_SCN6";
                    break;
                case MessageType.CloseSCN6:
                    sentMsg = $"CLOSE_SCN6";
                    break;
                case MessageType.MoveSCN6:
                    sentMsg = $"MOVE_SCN6 {additional}";
                    break;
                case MessageType.MoveBlockingSCN6:
                    sentMsg = $"MOVE_BLOCKING_SCN6 {additional}";
                    break;
                case MessageType.StopMoveSCN6:
                    sentMsg = $"STOP_MOVE_SCN6";
                    break;
                case MessageType.HomingMoveSCN6:
                    sentMsg = $"HOMING_MOVE_SCN6";
                    break;
                case MessageType.SetSpeedSCN6:
                    sentMsg = $"SET_SPEED_SCN6 {additional}";
                    break;
                case MessageType.SetAccelSCN6:
                    sentMsg = $"SET_ACCEL_SCN6 {additional}";
                    break;
                case MessageType.CloseServer:
                    sentMsg = $"CLOSE_SERVER";
                    break;
                default:
                    throw new KeyNotFoundException();
            }
            // A failure sets _failureHappened, which stays set until the next Initialize.
            bool succeeded = await SendDataAndVerify(sentMsg);
            if (!succeeded)
            {
                if (verbose)
                    Debug.Log($"Failure for sending data {messageType}.");
                _failureHappened = true;
            }
            // Only non-forced sends took the semaphore, so only they release it.
            if (!force)
                _sendSemaphore.Release();
            _lastDataReturn = succeeded;
            return succeeded;
        }

        public static int SpeedToSCN6Speed(float speed)
        {
            // Scales by 37500, rounds and clamps to 0..7500. For example, 0.1 gives 3750, 0.2
            // reaches the 7500 cap, 0.5 is clamped to 7500 and any negative speed gives 0.
            return Mathf.Clamp(Mathf.RoundToInt(speed * 37500f), 0, 7500);
        }

        public static void ResetLogs()
        {
            if (File.Exists(_outputFilePath))
            {
                File.Delete(_outputFilePath);
            }
        }
        #endregion

        #region Socket stuff

        /// <summary>
        /// Connects to the specified server and port.
        /// </summary>
        /// <param name="server">Server for connecting.</param>
        /// <param name="port">Port for connecting.</param>
        /// <returns>Connected socket if the connection succeeds, null otherwise</returns>
        private static Socket ConnectSocket(string server, int port)
        {
            Socket socket = null;
            // Every resolved address is tried in turn. Connection errors are swallowed,
            // unconnected sockets are closed, and the first connected socket wins.
            IPAddress[] addresses = Dns.GetHostAddresses(server);
            foreach (IPAddress address in addresses)
            {
                var endpoint = new IPEndPoint(address, port);
                var iterSocket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    iterSocket.Connect(endpoint);
                }
                catch (Exception) { }
                if (iterSocket.Connected)
                {
                    socket = iterSocket;
                    break;
                }
                iterSocket.Close();
            }
            return socket;
        }

        /// <summary>
        /// Function for searching a available port.
        /// </summary>
        /// <param name="startPort">Number of port to start testing</param>
        /// <returns>Port number found.</returns>
        private static int GetAvailablePort(int startPort)
        {
            int port = startPort;
            // Linear scan: if 20000 is in use, 20001 is checked next, and so on until a free port
            // turns up.
            while (!PortIsAvailable(port))
                port++;
            return port;
        }

        /// <summary>
        /// Function for determining if a port is already in use or not.
        /// </summary>
        /// <param name="port"></param>
        /// <returns>True if able, false either.</returns>
        private static bool PortIsAvailable(int port)
        {
            IPGlobalProperties ipGlobalPropertie = IPGlobalProperties.GetIPGlobalProperties();
            // A port counts as busy when any active TCP connection uses it locally or a TCP
            // listener is bound to it. UDP use is not checked.
            var connexions = ipGlobalPropertie.GetActiveTcpConnections();
            foreach (var conn in connexions)
            {
                if (conn.LocalEndPoint.Port == port)
                {
                    return false;
                }
            }
            return !ipGlobalPropertie.GetActiveTcpListeners().Any(listener => listener.Port == port);
        }


        /// <summary>
        /// Function to launch the scn6 server.
        /// </summary>
        /// <param name="port">The port to wich the server is going to bind on.</param>
        /// <param name="options">Options to add to script.</param>
        /// <returns>Process started.</returns>
        private Process LaunchSCN6Server(int port, string options = "")
        {
            using var process = new Process();

            ProcessStartInfo cmd = new ProcessStartInfo();
            cmd.WindowStyle = ProcessWindowStyle.Hidden;
            cmd.FileName = @"cmd.exe";
            // Kills every running process with the server's file name, SCN6_server.exe, and waits
            // for taskkill to finish before the new server starts.
            cmd.Arguments = "/C taskkill /F /im " + _scn6ServerPath.Split('\\').Last();
            cmd.UseShellExecute = true;

            process.StartInfo = cmd;
            process.Start();

            process.WaitForExit();


            Process batProcess = null;

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = _useStreamingAssets ? Application.streamingAssetsPath + "\\" + _scn6ServerPath : _scn6ServerPath;
            // The server receives its port and log file as arguments, for example "20000
            // scn6_server.log".
            startInfo.Arguments = $"{port} {_outputFilePath}";
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            // Each failure below is logged only when verbose is set.
            try
            {
                // Start the process with the info we specified.
                batProcess = Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                if (verbose)
                    Debug.LogError($"Error while trying to open the specified file for launching the process. Details: {e}");
            }
            catch (ObjectDisposedException e)
            {
                if (verbose)
                    Debug.LogError($"Process object has already been deleted. Details: {e}");
            }
            catch (PlatformNotSupportedException e)
            {
                if (verbose)
                    Debug.LogError($"Process cannot be launched on this platform. Details: {e}");
            }
            catch (InvalidOperationException e) // When filename value is null op empty.
            {
                if (verbose)
                    Debug.LogError($"Filename not specified for launching scn6 server. Details: {e}");
            }
            // If Process.Start throws, null is returned.
            return batProcess;
        }

        /// <summary>
        /// Prepare socket connection to SCN6 server
        /// </summary>
        private async Task<string> ConnectServer()
        {
            _state = State.Searching;
            int port = GetAvailablePort(_startPort);

            using Process server = await Task.Run(() => LaunchSCN6Server(port));
            if (server == null)
            {
                _state = State.Disconnected;
                return "Cannot launch server process";
            }

            _socket = await Task.Run(() => ConnectSocket("127.0.0.1", port));
            // The server listens a moment after it starts: tried again for about 5 s.
            for (int i = 0; i < 50 && _socket == null; i++)
            {
                await Task.Delay(100);
                _socket = await Task.Run(() => ConnectSocket("127.0.0.1", port));
            }
            if (_socket == null)
            {
                _state = State.Disconnected;
                return "Can't connect to server socket.";
            }
            // Timeouts are set only after a successful connection, so they govern every later Send
            // and Receive.
            _socket.ReceiveTimeout = (int)ReceiveTimeout;
            _socket.SendTimeout = (int)SendTimeout;
            return "";
        }

        private void SendData(string msg)
        {
            try
            {
                // Each message is terminated with '.', the separator WaitMessage also splits
                // replies on. A null socket makes this a no-op.
                _socket?.Send(Encoding.ASCII.GetBytes($"{msg}."));
            }
            catch (ObjectDisposedException e)
            {
                // A dead socket is dropped and the state set to Disconnected. The next Initialize
                // then starts and connects a new server.
                _socket = null;
                _state = State.Disconnected;
            }
            catch (SocketException e)
            {
                _socket = null;
                _state = State.Disconnected;
            }
        }

        /// <summary>
        /// Wait the socket to receive msg from the SCN6 server.
        /// </summary>
        /// <returns>The received message, empty if nothing was received.</returns>
        private async Task<string> WaitMessage()
        {
            // Replies left over from an earlier read are served first, in arrival order.
            if (_pendingReceivedMessages.TryDequeue(out string pending))
                return pending;
            var buffer = new byte[_messageSize];
            int bytesReceived;
            try
            {
                // The blocking Receive runs on a worker thread; with no socket it reports 0 bytes.
                bytesReceived = await Task.Run(() => _socket?.Receive(buffer) ?? 0);
            }
            catch (SocketException e)
            {
                if (verbose)
                    Debug.LogWarning($"Socket receiving timeout, details: {e}");
                _failureHappened = true;
                bytesReceived = 0;
            }

            if (bytesReceived > 0)
            {
                var reply = Encoding.ASCII.GetString(buffer, 0, bytesReceived);
                // A read of "OK.DONE." splits into "OK", "DONE" and an empty tail. "DONE" is
                // queued, the empty part dropped and "OK" returned. A single reply keeps its
                // trailing '.', which the string overload strips.
                if (reply.Count(c => c == '.') > 1)
                {
                    var replies = reply.Split('.');
                    foreach (string remaining in replies.Skip(1))
                        if (remaining.Length > 0)
                            _pendingReceivedMessages.Enqueue(remaining);
                    return replies.First();
                }
                return reply;
            }
            // Zero bytes, from a timeout, a closed peer or a missing socket, all yield an empty
            // string.
            return "";
        }

        /// <summary>
        /// Compares only the text before the first '.', so "OK." matches "OK" and an empty reply
        /// matches only an empty expectation.
        /// </summary>
        private async Task<bool> WaitMessage(string expectedMsg) => (await WaitMessage()).Split('.').First() == expectedMsg;

        /// <summary>
        /// Succeeds only if the next reply is OK and the one after is DONE. DONE is not awaited
        /// after a wrong first reply.
        /// </summary>
        private async Task<bool> SendDataAndVerify(string data)
        {
            SendData(data);
            bool ok = await WaitMessage("OK");
            if (ok)
                ok = await WaitMessage("DONE");
            return ok;
        }

        #endregion Socket stuff

    }

}
