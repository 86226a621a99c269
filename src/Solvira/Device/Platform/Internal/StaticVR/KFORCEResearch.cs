/*
 * Probes one serial port to find out whether a KFORCE plate answers there and on which side. Start
 * opens the port at 9600 baud, 8 data bits, no parity, one stop bit and 2-second timeouts; a
 * failed open goes to the invalid-port callback and no thread starts. Otherwise a thread clears
 * the line, sends GET_NAME and reads characters until the text names a left or right plate, stops
 * matching, or 5 seconds pass. A match calls that side's callback and unregisters the probe,
 * leaving its port open for the caller to take through GetSerialPort. A mismatch or an error ends
 * in Close. The static list holds probes from construction until Pop or Close, for CloseAll and
 * OpenedOnPort.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class KFORCEResearch
    {
        string                  _portName;
        SerialPort              _serialPort;
        Thread                  _thread;
        MatchCode               _matchResult;
        Action<KFORCEResearch, Exception> _invalidPortCallback;
        Action<KFORCEResearch>  _leftPlatformFoundCallback;
        Action<KFORCEResearch>  _rightPlatformFoundCallback;

        /// <summary>
        /// Characters received so far, one per byte read.
        /// </summary>
        string                  _receivedName                   = "";

        enum                    MatchCode { Invalid = -1, Searching = 0, LeftPlatformFound = 1, RightPlatformFound = 2 } 

        /// <summary>
        /// The probe is registered as soon as it is built, so OpenedOnPort reports its port even
        /// before Start.
        /// </summary>
        public KFORCEResearch(string portName, Action<KFORCEResearch, Exception> invalidPortCallback, Action<KFORCEResearch> leftPlatformFoundCallback, Action<KFORCEResearch> rightPlatformFoundCallback)
        {
            _portName                   = portName;
            _receivedName               = "";
            _invalidPortCallback        = invalidPortCallback;
            _leftPlatformFoundCallback  = leftPlatformFoundCallback;
            _rightPlatformFoundCallback = rightPlatformFoundCallback;
            lock (s_instances)
                s_instances.Add(this);
        }

        public void Start()
        {
            _serialPort                 = new SerialPort(_portName);
            _serialPort.BaudRate        = 9600;
            _serialPort.Parity          = Parity.None;
            _serialPort.DataBits        = 8;
            _serialPort.StopBits        = StopBits.One;
            _serialPort.ReadTimeout     = 2000; // ms
            _serialPort.WriteTimeout    = 2000; // ms
            try
            {
                _serialPort.Open();
            }
            catch (Exception e)
            {
                _invalidPortCallback.Invoke(this, e);
                return;
            }
            _thread                     = new Thread(Thread);
            _thread.Start();
        }

        /// <summary>
        /// Runs on the probe's own thread; each path either hands the port on through a found
        /// callback or ends in Close.
        /// </summary>
        public void Thread()
        {
            _receivedName               = "";
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            try
            {
                // Stops any data already flowing and clears the buffers, so the name reply is not
                // mixed with weight frames. A search closed meanwhile ends in the catches below.
                ClearBuffer();
                ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.GET_NAME);
                // The match is tested before each read, so the first test sees the empty string,
                // which every target name contains, and gives Searching.
                while ((_matchResult = NameMatch()) == MatchCode.Searching)
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                        throw new Exception("Closed serial port");
                    // With no byte for 2 seconds, ReadByte throws TimeoutException, which can come
                    // before the 5-second check below is reached.
                    _receivedName        += ((char)_serialPort.ReadByte()).ToString();
                    // Close from another thread clears _thread, which turns into this exception on
                    // the next pass.
                    if (_thread == null || !_thread.IsAlive)
                        throw new Exception("Thread closed");
                    if (sw.Elapsed.TotalSeconds > 5)
                        throw new TimeoutException();
                }
                switch (_matchResult)
                {
                    // Pop is used instead of Close, so the open port passes to whoever handles the
                    // callback.
                    case MatchCode.LeftPlatformFound:
                        _leftPlatformFoundCallback.Invoke(this);
                        Pop();
                        return;
                    case MatchCode.RightPlatformFound:
                        _rightPlatformFoundCallback.Invoke(this);
                        Pop();
                        return;
                    // Only Invalid reaches here, since the loop runs while the result is
                    // Searching.
                    default:
                        _invalidPortCallback.Invoke(this, new Exception("Target names doesn't match with received : "+_receivedName));
                        Close();
                        return;
                }
            }
            catch (TimeoutException e)
            {
                SolviraPackageDebug.LogException("Thread Timeout on port " + _portName, e, StaticVR_Manager.Verbose, new string[] { "StaticVR-Research" });
            }
            catch (ThreadAbortException e)
            {
                SolviraPackageDebug.LogException("Thread aborted on port " + _portName, e, StaticVR_Manager.Verbose, new string[] { "StaticVR-Research" });
            }
            catch (Exception e)
            {
                SolviraPackageDebug.LogException("Unexpected exception on port "+_portName, e, StaticVR_Manager.Verbose, new string[] { "StaticVR-Research" });
            }

            sw.Stop();
            // Every exception path lands here and closes the port.
            Close();
        }

        /// <summary>
        /// The received text stays Searching while it is a substring of either target name. So
        /// "KFORCEPl" keeps reading and "KFORCEPlateR" gives Right, while a character that fits
        /// neither, as in "KFORCEX", makes it Invalid at once. Text longer than 50 characters is
        /// Invalid.
        /// </summary>
        MatchCode NameMatch()
        {
            if (_receivedName.Length > 50)
                return MatchCode.Invalid;

            if (_receivedName.Contains("KFORCEPlateL"))
                return MatchCode.LeftPlatformFound;
            if (_receivedName.Contains("KFORCEPlateR"))
                return MatchCode.RightPlatformFound;
            
            if ("KFORCEPlateL".Contains(_receivedName) || "KFORCEPlateR".Contains(_receivedName))
                return MatchCode.Searching;
            return MatchCode.Invalid;
        }

        /// <summary>
        /// Drops pending bytes, asks the plate to stop streaming, waits 100 ms for bytes still
        /// arriving, then reads and discards them.
        /// </summary>
        void ClearBuffer()
        {
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
            ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.STOP_DATAFLOW);
            System.Threading.Thread.Sleep(100);
            _serialPort.ReadExisting();
        }

        public string GetPortName()
        {
            return _portName;
        }

        public SerialPort GetSerialPort()
        {
            return _serialPort;
        }

        /// <summary>
        /// Unregisters without closing the port or stopping the thread, which returns right after.
        /// </summary>
        void Pop()
        {
            lock(s_instances)
                if (s_instances.Contains(this))
                    s_instances.Remove(this);
        }

        /// <summary>
        /// Each step has its own try, so a failed abort still lets the port close and the probe
        /// leave the registry.
        /// </summary>
        public void Close()
        {
            try
            {
                if (_thread != null)
                {
                    // Close can run on the probe's own thread, through the mismatch branch or the
                    // end of Thread; that thread is not aborted, as it ends once Close returns.
                    if (_thread != System.Threading.Thread.CurrentThread)
                        _thread.Abort();
                    _thread = null;
                }
            }
            catch (Exception e)
            {
                SolviraPackageDebug.LogError("Error on thread closure", "Can't abort thread : " + e.Message, new string[] { "StaticVR" });
            }

            try
            {
                if (_serialPort != null)
                {
                    if (_serialPort.IsOpen)
                        _serialPort.Close();
                    _serialPort = null;
                }
            }
            catch (Exception e)
            {
                SolviraPackageDebug.LogError("Error on thread closure", "Can't close serial port : " + e.Message, new string[] { "StaticVR" });
            }

            lock(s_instances)
                if (s_instances.Contains(this))
                    s_instances.Remove(this);
        }

        static List<KFORCEResearch> s_instances = new List<KFORCEResearch>();
        /// <summary>
        /// Walks backwards because each Close removes its probe from the list. Close re-enters the
        /// lock on the same thread, which C# locks allow.
        /// </summary>
        public static void CloseAll()
        {
            lock (s_instances)
                for (int i = s_instances.Count-1; i >= 0; i--)
                    if(s_instances.Count > i && s_instances[i] != null)
                        s_instances[i].Close();
        }

        /// <summary>
        /// Only registered probes count, so a port whose probe found a plate and called Pop is no
        /// longer reported.
        /// </summary>
        public static bool OpenedOnPort(string portName)
        {
            lock (s_instances)
                for (int i = s_instances.Count-1; i >= 0; i--)
                    if (s_instances.Count > i && s_instances[i] != null && s_instances[i]._portName == portName)
                        return true;
            return false;
        }
    }
}
