/*
 * States of the state machine run on the device thread, which calls Process about every 100 ms and
 * moves to whatever state it returns. Research keeps trying to open serial port COM9 until the
 * connection reports Running. Initialization then sends the initial speed, the initial position
 * and the current speed in turn, and Running sends the current settings whenever they change.
 * Initialization and Running first check for an emergency stop, a shutdown and a connection
 * failure. Every state reaches the shared connection through
 * MotionVRPlus_Manager.CurrentSurgeDevice, and async sends are tracked in _result fields that
 * continuations reset, so the next step starts on a later Process call.
 */
namespace Solvira.Device.Platform.Internal.MotionVRPlus
{
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Threading;
    using System.Linq;
    using Utility;
    using Solvira.PatientManager.Settings;
    using System.Threading.Tasks;

    /*
     * Definition of the state machine and the states for the MotionVR+
     */

    public abstract class MotionVRPlusState : StateMachine.State
    {
        /// <summary>
        /// The numeric state id of each subclass is cast straight to the shared State enum.
        /// </summary>
        public virtual State GetState()
        {
            return (State)GetStateID();
        }
    }

    public class MotionVRPlusState_Research : MotionVRPlusState
    {
        /// <summary>
        /// Retry limit in seconds after Enter, applied only when usage is Optionnal; otherwise the
        /// search retries with no limit.
        /// </summary>
        protected float duration = 15; // in s
        protected Stopwatch timer;
        /// <summary>
        /// Pending open attempt; it stays null when OpenSCN6 found no COM9 port, so the port list
        /// is checked again on the next cycle.
        /// </summary>
        protected Task<string> _result;

        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Research", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
            timer = new Stopwatch();
            timer.Start();
            _result = null;

            // Only a warning: the search keeps going whether or not the port is listed.
            if (SerialPort.GetPortNames().ToList().Find(x => x.EndsWith("COM" + 9.ToString())) == null)
                SolviraPackageDebug.LogWarning("Can't find any device connected to the serial port COM" + 9.ToString(), "Waiting for connection...", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
        }

        public override StateMachine.State Process()
        {
            // Shutdown is checked before the timeout, so a shutdown request wins over NotFound.
            if (MotionVRPlus_Manager.IsShutdownInProgress())
                return new MotionVRPlusState_Closure();

            /*
             * If the operation last too long, then it's because the COM port can't be opened
             * (it means there is nothing connected to it). We simply stop the device.
             */
            if (PersistentSingleton<MotionVRPlus_Manager>.Instance.usage == Usage.Optionnal && timer.Elapsed.TotalSeconds > duration)
            {
                SolviraPackageDebug.LogWarning("Timeout", "Can't open the serial port COM9.", MotionVR_Manager.Verbose, new[] { "MotionVR+" });
                return new StateMachine.Stop((int)State.NotFound);
            }

            // A finished attempt that did not leave the connection ready has its returned string
            // logged as an error. This happens once per attempt, because the same Process call
            // replaces _result below.
            if (_result != null && _result.IsCompleted && !MotionVRPlus_Manager.CurrentSurgeDevice.IsSCN6Ready())
            {
                _result.ContinueWith(async (res) => UnityEngine.Debug.LogError(await res));
            }

            if (MotionVRPlus_Manager.CurrentSurgeDevice.IsSCN6Ready())
            {
                // When an attempt is still pending, the state waits for it to finish before moving
                // on, even if the connection is already ready.
                if (_result == null || _result.IsCompleted)
                    return new MotionVRPlusState_Initialization();
            }
            else
            {
                // Fresh attempts start only when none is pending, so open calls never overlap.
                if (_result == null || _result.IsCompleted)
                    _result = MotionVRPlus_Manager.CurrentSurgeDevice.OpenSCN6(9);
            }

            return base.Process();
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Research", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
        }

        public override int GetStateID() { return (int)State.Connecting; }
    }

    public class MotionVRPlusState_Initialization : MotionVRPlusState
    {
        /// <summary>
        /// Step index: 0 initial speed, 1 initial position, 2 current speed, 3 done.
        /// </summary>
        int _increment;
        Task<bool> _result;

        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Initialization", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
            DeviceSettings.MotionVRPlusDetected();
            _increment = 0;
            _result = null;
        }

        public override StateMachine.State Process()
        {
            if (MotionVRPlus_Manager.IsEmergencyStop())
                return new MotionVRPlusState_EmergencyStop();

            if (MotionVRPlus_Manager.IsShutdownInProgress())
                return new MotionVRPlusState_Closure();

            DynamicSurgeDevice_MotionVRPlus device = MotionVRPlus_Manager.CurrentSurgeDevice;
            if (device.GetSCN6().FailureHappened)
                return new MotionVRPlusState_ConnectionLost();

            // Initialisation of the MotionVR+ device
            if (_result == null)
            {
                // SendSpeedToActuator returns null when the speed equals the last one sent. For
                // example, if the current speed matches the initial speed, step 2 sends nothing
                // and Result(null) advances at once.
                switch (_increment)
                {
                    case 0:
                        _result = device.SendSpeedToActuator(MotionVRPlus_Manager.GetInitialData().Speed);
                        break;
                    case 1:
                        _result = device.SendSurgeToActuator(MotionVRPlus_Manager.GetInitialData().Surge);
                        break;
                    case 2:
                        _result = device.SendSpeedToActuator(MotionVRPlus_Manager.GetDataToSend().Speed);
                        break;
                    case 3:
                        /* Move to running state */
                        return new MotionVRPlusState_Running();
                }
                // The continuation runs off the device thread, and it writes _increment and
                // _result there.
                if (_result != null)
                    _result.ContinueWith(Result);
                else
                    Result(null);
            }

            return base.Process();
        }

        /// <summary>
        /// Advances a step only on success or when nothing was sent. On failure, _result is left
        /// set to the finished task, so Process never retries. The state then holds until an
        /// emergency stop, a shutdown or a connection failure moves it on.
        /// </summary>
        private async void Result(Task<bool> res)
        {
            if ((res == null) || await res)
            {
                _increment++;
                _result = null;
            }
            else
            {
                switch (_increment)
                {
                    case 0:
                        SolviraPackageDebug.LogError("Communication error", "Can't set initial speed", new[] { "MotionVR+" });
                        break;
                    case 1:
                        SolviraPackageDebug.LogError("Communication error", "Can't set initial position", new[] { "MotionVR+" });
                        break;
                    case 2:
                        SolviraPackageDebug.LogError("Communication error", "Can't set final speed", new[] { "MotionVR+" });
                        break;
                }
            }
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Initialization", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
        }

        public override int GetStateID() { return (int)State.Homing; }
    }

    public class MotionVRPlusState_Running : MotionVRPlusState
    {
        Task<bool> _result;
        /// <summary>
        /// Last data confirmed sent, null at first. While movement is canceled, surge is null.
        /// Before anything is sent, null equals null, so nothing is sent. After a send, null
        /// differs, so SendCurrentSettings sends a stop and this resets to null.
        /// </summary>
        SurgeData _lastSentSurge;

        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Running", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
            _result = null;
        }

        public override StateMachine.State Process()
        {
            if (MotionVRPlus_Manager.IsEmergencyStop())
                return new MotionVRPlusState_EmergencyStop();

            if (MotionVRPlus_Manager.IsShutdownInProgress())
                return new MotionVRPlusState_Closure();

            if (MotionVRPlus_Manager.CurrentSurgeDevice.GetSCN6().FailureHappened)
                return new MotionVRPlusState_ConnectionLost();

            // Normal operation
            if (_result == null)
            {
                // A cancel is represented as null, so it compares unequal to any real data last
                // sent.
                SurgeData surge = MotionVRPlus_Manager.MovementCanceled ? null : new SurgeData(MotionVRPlus_Manager.GetDataToSend());
                // SurgeData compares by value, so a send happens only when the wanted data has
                // changed.
                if (surge != _lastSentSurge)
                {
                    _result = MotionVRPlus_Manager.CurrentSurgeDevice.SendCurrentSettings();

                    // Only a successful send clears _result. A failure leaves it set, so no
                    // further sends happen in this state.
                    _result.ContinueWith(async (res) =>
                    {
                        if (await res)
                        {
                            _result = null;
                            _lastSentSurge = surge;
                        }
                        else
                            SolviraPackageDebug.LogError("Communication Error", "Can't send position", new[] { "MotionVR+" });
                    });
                }
            }

            return base.Process();
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Running", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
        }

        public override int GetStateID() { return (int)State.Running; }
    }

    /// <summary>
    /// Reuses the Research retry loop and timeout, with timer reset in Enter. Once reconnected, it
    /// returns straight to Running and skips Initialization.
    /// </summary>
    public class MotionVRPlusState_ConnectionLost : MotionVRPlusState_Research
    {
        bool closed;
        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_ConnectionLost", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
            timer = new Stopwatch();
            timer.Start();
            closed = false;
            // CloseSCN6 closes only a ready connection, so a failed one is left in place for
            // OpenSCN6 to replace. closed is set from the continuation once the close task ends.
            MotionVRPlus_Manager.CurrentSurgeDevice.CloseSCN6(true).ContinueWith(async (res) => { await res; closed = true; });
        }

        public override StateMachine.State Process()
        {
            // Returning this holds the state without running the retry loop until the close has
            // finished.
            if (!closed)
                return this;

            if (MotionVRPlus_Manager.CurrentSurgeDevice.IsSCN6Ready())
                return new MotionVRPlusState_Running();

            return base.Process();
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_ConnectionLost", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
        }

        public override int GetStateID() { return (int)State.ConnectionLost; }
    }

    public class MotionVRPlusState_Closure : MotionVRPlusState
    {
        Task _result;
        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Closure", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
        }

        public override StateMachine.State Process()
        {
            // The first call starts the close, and later calls only wait for it to complete.
            if (_result == null)
            {
                // A failed connection, or none, cannot be closed cleanly, so the machine quits at once.
                if (MotionVRPlus_Manager.CurrentSurgeDevice.GetSCN6()?.FailureHappened != false)
                    return new StateMachine.Quit((int)State.Disabled);
                // Normal close, not emergency, because the connection has not failed here.
                _result = MotionVRPlus_Manager.CurrentSurgeDevice.CloseSCN6();
            }
            else if (_result.IsCompleted)
                return new StateMachine.Quit((int)State.Disabled);
            return base.Process();
        }
        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Closure", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
        }

        public override int GetStateID() { return (int)State.ShutDown; }
    }

    public class MotionVRPlusState_EmergencyStop : MotionVRPlusState
    {
        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_EmergencyStop", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
            // The emergency close is not awaited. Process makes no transition of its own, so this
            // state stays until something outside forces another.
            MotionVRPlus_Manager.CurrentSurgeDevice.CloseSCN6(true);
        }

        public override StateMachine.State Process()
        {
            return base.Process();
        }
        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_EmergencyStop", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
        }

        public override int GetStateID() { return (int)State.EmergencyStop; }
    }
}
