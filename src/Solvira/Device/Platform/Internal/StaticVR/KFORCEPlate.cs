/*
 * Reads one force plate over the given serial port on a background thread that the constructor
 * starts. It decodes the plate's frames into samples held in a 20-second buffer.
 * Centre-of-pressure and weight queries are answered from the newest sample or a time-interpolated
 * one, minus a per-side baseline. The thread sends setup commands and starts the data flow, then
 * reads one byte per loop pass and resends the start command once 30 seconds have passed since the
 * last send. The buffer is shared between the thread, which adds samples, and callers on other
 * threads, which read them, and its lock guards the list. Clearing _dataFlow ends the loop, after
 * which the thread closes the port if it is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using UnityEngine;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    [Serializable]
    public class KFORCEPlate
    {
        SerialPort          _serialPort;
        Side                _side;
        bool                _dataFlow;
        bool                _isInitialized;
        DateTime            _lastWakeUpSent;
        Thread              _thread;

        /// <summary>
        /// -1 marks that no frame has been decoded yet; the frame decoder reads and updates this
        /// through a ref parameter.
        /// </summary>
        int                 _previousTick                           = -1;
        /// <summary>
        /// Arrival time of the previous frame, used as the base for timing the next one; null until
        /// the first frame is decoded.
        /// </summary>
        DateTime?           _previousDateTime                       = null;

        /// <summary>
        /// Written only by the reader thread and read by the query methods on other threads.
        /// </summary>
        SimpleSmoothing     smoothingClass                          = new SimpleSmoothing();
        /// <summary>
        /// Received bytes as two-digit hex strings, kept until a frame marker completes a frame.
        /// </summary>
        List<string>        _receivedHexStrings                     = new List<string>();

        public KFORCEPlate(SerialPort serialPort, Side side)
        {
            _isInitialized                              = false;
            _serialPort                                 = serialPort;
            _side                                       = side;
            _dataFlow                                   = false;
            _lastWakeUpSent                             = DateTime.Now;
            // Seeding with the baseline means a query before the first frame subtracts the
            // baseline from itself and sees a total weight of zero.
            smoothingClass.AddTickInformation(GetBaseline());
            _thread                                     = new Thread(Thread);
            _thread.Start();
        }

        /// <summary>
        /// Runs for the life of the connection: setup commands, then the read loop, then cleanup of
        /// the port.
        /// </summary>
        void Thread()
        {
            try
            {
                SolviraPackageDebug.Log("Thread opened", "Port : " + (_serialPort != null ? _serialPort.IsOpen ? _serialPort.PortName : "closed" : "null"), StaticVR_Manager.Verbose, new string[] { "StaticVR - " + _side.ToString() });
                // If either setup send throws, the thread ends before StartDataFlow, so
                // _isInitialized stays false; IsDataFlow then still reports true, while IsActive
                // turns false once _thread is cleared below.
                ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.SET_FREQUENCY_75HZ);
                ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.START_SOLVIRA_PROTOCOL);
                StartDataFlow();
                // Leftover bytes from an earlier run would otherwise be joined onto the first
                // frame.
                _receivedHexStrings.Clear();
                while (_dataFlow)
                {
                    // Most passes return null: only the byte that completes a frame marker can
                    // yield a sample.
                    TickInformation tickInformation = ReadDataFlow();
                    if (tickInformation != null)
                        smoothingClass.AddTickInformation(tickInformation);
                    try
                    {
                        // _dataFlow is checked again because StopDataFlow may run on another
                        // thread during the read. The inner catch covers only the wake-up write; a
                        // read timeout inside ReadDataFlow is not caught here and ends the thread
                        // through the general catch below.
                        if (_dataFlow)
                            if ((DateTime.Now - _lastWakeUpSent).TotalSeconds > 30)
                                WakeUp();
                    }
                    catch (TimeoutException e)
                    {
                        if (!StaticVR_Manager.IsShutdownInProgress())
                            SolviraPackageDebug.LogException("Unexpected " + e.GetType() + " catched on thread", e, new string[] { "StaticVR - " + _side.ToString() });
                    }

                }
            }
            catch (ThreadAbortException e)
            {
                if (!StaticVR_Manager.IsShutdownInProgress())
                    SolviraPackageDebug.LogException("Unexpected " + e.GetType() + " catched on thread", e, new string[] { "StaticVR - " + _side.ToString() });
            }
            catch (IOException e)
            {
                Debug.LogException(e);
                if (!StaticVR_Manager.IsShutdownInProgress())
                    SolviraPackageDebug.LogException("Unexpected " + e.GetType() + " catched on thread", e, new string[] { "StaticVR - " + _side.ToString() });
            }
            catch (Exception e)
            {
                SolviraPackageDebug.LogException("Unexpected " + e.GetType() + " catched on thread", e, new string[] { "StaticVR - " + _side.ToString() });
            }

            // After Close from outside, the port is already null, so this cleanup runs only when
            // the loop ended with the port still open.
            if (_serialPort?.IsOpen == true)
            {
                StopDataFlow();
                _serialPort?.Close();
                _serialPort = null;
            }
            SolviraPackageDebug.Log("Thread closed", "", StaticVR_Manager.Verbose, new string[] { "StaticVR - "+_side.ToString() });
            // Clearing the reference makes IsActive report false.
            _thread = null;
        }

        internal SerialPort GetSerialPort()
        {
            return _serialPort;
        }

        /// <summary>
        /// Maps the newest unsmoothed sample through ratio * 2 - 1, so ratios of 0..1 become -1..1.
        /// For example, a right share of 0.75 and a front share of 0.5 give (0.5, 0), and an even
        /// load gives the centre. A total under minimalWeight returns zero instead of dividing by a
        /// near-zero total.
        /// </summary>
        internal Vector2 GetRawCoP()
        {
            if (!_dataFlow)
                return Vector2.zero;

            TickInformation t = smoothingClass.GetRawTickInformation() - GetBaseline();
            if (Mathf.Abs(t.GetTotalWeight()) < PersistentSingleton<StaticVR_Manager>.Instance.minimalWeight)
                return Vector2.zero;
            // The right side's share, so x grows toward the right edge.
            float rightRatio = t.GetWeight(PlatformWeightFlag.Right) / t.GetTotalWeight();
            float frontRatio = t.GetWeight(PlatformWeightFlag.Front) / t.GetTotalWeight();
            return new Vector2(rightRatio, frontRatio) * 2 - Vector2.one;
        }

        /// <summary>
        /// Same mapping as GetRawCoP, but from the sample interpolated at date rather than the
        /// newest one.
        /// </summary>
        internal Vector2 GetCoP(DateTime date)
        {
            if (!_dataFlow)
                return Vector2.zero;

            TickInformation t = smoothingClass.GetSmoothedTickInformation(date) - GetBaseline();
            if (Mathf.Abs(t.GetTotalWeight()) < PersistentSingleton<StaticVR_Manager>.Instance.minimalWeight)
                return Vector2.zero;
            float rightRatio = t.GetWeight(PlatformWeightFlag.Right) / t.GetTotalWeight();
            float frontRatio = t.GetWeight(PlatformWeightFlag.Front) / t.GetTotalWeight();
            return new Vector2(rightRatio, frontRatio) * 2 - Vector2.one;
        }

        /// <summary>
        /// Unlike GetCoP, this does not check _dataFlow, so it answers from whatever the buffer
        /// holds, giving zero below minimalWeight.
        /// </summary>
        internal float GetWeight(DateTime date, PlatformWeightFlag flag)
        {
            TickInformation t = smoothingClass.GetSmoothedTickInformation(date) - GetBaseline();
            if (Mathf.Abs(t.GetTotalWeight()) < PersistentSingleton<StaticVR_Manager>.Instance.minimalWeight)
                return 0;
            return t.GetWeight(flag);
        }

        /// <summary>
        /// Newest sample without baseline subtraction, the same value Tare stores.
        /// </summary>
        internal TickInformation GetRawTickInformation()
        {
            return smoothingClass.GetRawTickInformation();
        }

        internal float GetRawWeight(PlatformWeightFlag flag)
        {
            TickInformation t = smoothingClass.GetRawTickInformation() - GetBaseline();
            if (Mathf.Abs(t.GetTotalWeight()) < PersistentSingleton<StaticVR_Manager>.Instance.minimalWeight)
                return 0;
            return t.GetWeight(flag);
        }
        
        /// <summary>
        /// True while the flow runs and also before StartDataFlow has first completed, so a plate
        /// still setting up counts as flowing.
        /// </summary>
        internal bool IsDataFlow()
        {
            return _dataFlow || !_isInitialized;
        }

        /// <summary>
        /// Called by the thread after the setup commands; it also restarts the 30-second wake-up
        /// timer.
        /// </summary>
        internal void StartDataFlow()
        {
            ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.START_DATAFLOW);
            _dataFlow = true;
            _lastWakeUpSent = DateTime.Now;
            _isInitialized = true;
            SolviraPackageDebug.Log("Data flow started", "", StaticVR_Manager.Verbose, new string[] { "StaticVR - " + _side.ToString() });
        }
        /// <summary>
        /// Resends the start command without changing state; the thread calls it when more than 30
        /// seconds have passed since the last send.
        /// </summary>
        internal void WakeUp()
        {
            ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.START_DATAFLOW);
            _lastWakeUpSent = DateTime.Now;
        }

        /// <summary>
        /// A failed send is ignored, so _dataFlow is still cleared and the read loop ends even when
        /// the port can no longer be written.
        /// </summary>
        internal void StopDataFlow()
        {
            try
            {
                ForcePlateDevice_KFORCEPlates.SendMessageToPort(_serialPort, StaticVRByteCode.STOP_DATAFLOW);
            }
            catch (Exception e) { }
            _dataFlow = false;
            SolviraPackageDebug.Log("Data flow stopped", "", StaticVR_Manager.Verbose, new string[] { "StaticVR - " + _side.ToString() });
        }

        /// <summary>
        /// Adds one byte per call. When the list holds more than four entries and ends with FF FF
        /// FE, everything before that marker is cut out as a frame, and the marker stays as the
        /// start of the next one. A valid frame is 17 entries: the marker plus 14 data bytes. For
        /// example, a marker, 14 bytes and the next marker make 20 entries, of which 17 are cut.
        /// Anything else, such as bytes received before the first marker, is dropped, which
        /// resynchronises the stream.
        /// </summary>
        TickInformation ReadDataFlow()
        {
            _receivedHexStrings.Add(_serialPort.ReadByte().ToString("X2"));
            if (_receivedHexStrings.Count > 4 && _receivedHexStrings[_receivedHexStrings.Count - 3] == "FF" && _receivedHexStrings[_receivedHexStrings.Count - 2] == "FF" && _receivedHexStrings[_receivedHexStrings.Count - 1] == "FE")
            {
                List<string> receiveBytes = _receivedHexStrings.GetRange(0, _receivedHexStrings.Count - 3);
                _receivedHexStrings.RemoveRange(0, _receivedHexStrings.Count - 3);
                try
                {
                    if (receiveBytes.Count == 17 && receiveBytes[0] == "FF" && receiveBytes[1] == "FF" && receiveBytes[2] == "FE")
                    {
                        // The decoder times the frame from the previous frame's arrival and writes
                        // this frame's tick and arrival time back through the refs.
                        DateTime date = _previousDateTime.HasValue ? _previousDateTime.Value : DateTime.Now;
                        TickInformation t = new TickInformation(receiveBytes, ref _previousTick, ref date);
                        _previousDateTime = date;
                        return t;
                    }
                }
                catch (Exception e)
                {
                    // A decoding error drops only this frame; the loop keeps reading.
                    SolviraPackageDebug.LogException("Exception catched on data extraction", e, new string[] { "StaticVR - " + _side.ToString() });
                }
            }
            return null;
        }

        /// <summary>
        /// Stops the flow only while the port is open. Nulling the port makes IsActive false and
        /// makes the thread skip its own cleanup.
        /// </summary>
        internal void Close()
        {
            if (_serialPort?.IsOpen == true)
            {
                if (_dataFlow)
                    StopDataFlow();
                _serialPort?.Close();
            }
            _serialPort = null;
        }

        internal bool IsActive()
        {
            return _thread != null && _serialPort != null && (_dataFlow || !_isInitialized);
        }

        /// <summary>
        /// Uses the stored baseline for the side, or 300 on each corner when the settings or their
        /// KFORCE entry are missing. Any side other than Left reads the right baseline.
        /// </summary>
        TickInformation GetBaseline()
        {
            switch (_side)
            {
                case Side.Left:
                    return Solvira.PatientManager.Settings.DeviceSettings.Singleton?.KFORCE?.leftBaseline ?? new TickInformation(300, 300, 300, 300);
                case Side.Right:
                default:
                    return Solvira.PatientManager.Settings.DeviceSettings.Singleton?.KFORCE?.rightBaseline ?? new TickInformation(300, 300, 300, 300);
            }
        }

        /// <summary>
        /// Stores the current unsubtracted sample as this side's baseline, so the same load reads
        /// as zero once GetBaseline returns the new value.
        /// </summary>
        public void Tare()
        {
            switch (_side)
            {
                case Side.Left:
                    Solvira.PatientManager.Settings.DeviceSettings.SetLeftBaseLine(smoothingClass.GetRawTickInformation());
                    break;
                case Side.Right:
                    Solvira.PatientManager.Settings.DeviceSettings.SetRightBaseLine(smoothingClass.GetRawTickInformation());
                    break;
            }
        }

        public enum Side
        {
            Left,
            Right
        }

        /// <summary>
        /// Base strategy whose methods ignore input and return an empty sample timed now.
        /// </summary>
        public class Smoothing
        {
            public virtual void AddTickInformation(TickInformation tickInformation) { }
            public virtual TickInformation GetRawTickInformation() { return new TickInformation(); }
            public virtual TickInformation GetSmoothedTickInformation(DateTime date) { return new TickInformation(); }
        }

        /// <summary>
        /// Keeps samples in arrival order and drops those older than 20 seconds from the front.
        /// Pruning stops at the first younger sample, so it relies on samples being added in time
        /// order.
        /// </summary>
        [Serializable]
        public class SimpleSmoothing : Smoothing
        {
            List<TickInformation> _tickInformations = new List<TickInformation>();
            
            override public void AddTickInformation(TickInformation tickInformation)
            {
                if(tickInformation != null)
                {
                    lock (_tickInformations)
                    {
                        _tickInformations.Add(tickInformation);
                        // Age comes from realTime, so a sample whose realTime is the default date,
                        // as from the four-load constructor, is dropped on the next add once it
                        // reaches the front.
                        while(_tickInformations.Count > 0 && _tickInformations[0].GetAge().TotalSeconds > 20)
                            _tickInformations.RemoveAt(0);
                    }
                }
            }

            /// <summary>
            /// Newest sample, or an empty one when the buffer is empty.
            /// </summary>
            public override TickInformation GetRawTickInformation()
            {
                lock (_tickInformations)
                {
                    if (_tickInformations.Count == 0)
                        return new TickInformation();
                    return _tickInformations[_tickInformations.Count - 1] ?? new TickInformation();
                }
            }

            /// <summary>
            /// Looks up the load at date plus 50 ms. If the newest sample is older than that
            /// target, it is returned as is. Otherwise the loop walks back to the newest sample
            /// before the target and interpolates towards its successor. Example: samples at 0 and
            /// 20 ms and a date of -40 ms give a target of 10 ms and a halfway blend. If every
            /// sample is at or after the target, the loop ends without a result and the newest
            /// sample is returned below.
            /// </summary>
            override public TickInformation GetSmoothedTickInformation(DateTime date)
            {
                DateTime dateWithLatency = date.AddSeconds(0.05f);
                try
                {
                    lock (_tickInformations)
                    {
                        if (_tickInformations.Count == 0)
                            return new TickInformation();
                        else if(_tickInformations == null)
                            Debug.LogError("Null array");
                        else if (_tickInformations[_tickInformations.Count-1] == null)
                            Debug.LogError("Null tick");
                        else _tickInformations[_tickInformations.Count - 1].GetDate();
                        // If last value is still older, return last value
                        if (_tickInformations[_tickInformations.Count - 1].GetDate() < dateWithLatency)
                            return _tickInformations[_tickInformations.Count - 1];
                        else
                            // We look for the moment the date corresponds to
                            for (int i = _tickInformations.Count - 2; i >= 0; i--)
                                if (_tickInformations[i].GetDate() < dateWithLatency)
                                    // Found the moment, interpolate between before and after
                                    return TickInformation.DateLerp(_tickInformations[i], _tickInformations[i + 1], dateWithLatency);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                // Reached when no sample precedes the target or after an exception; the lock is
                // already released here.
                return GetRawTickInformation();
            }
        }
    }
}
