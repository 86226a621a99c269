/*
 * Implements the MotionVR platform's state machine. Research polls for the serial port, and
 * Initialization sends a slow-speed command and holds the neutral pose for five seconds before
 * switching to full speed. Running watches for emergency stop, shutdown and a lost connection,
 * Closure lowers the platform slowly and closes the port, and EmergencyStop can drive all four
 * cylinders to an overridden height. Every state reaches the device through
 * MotionVR_Manager.CurrentDynamicPlatformDevice cast to DynamicPlatformDevice_MotionVR, and each
 * Process returns either the next state or base.Process().
 */
using Solvira.Device.Platform.Internal.MotionVR;
using Solvira.Tools;
using System;
using System.IO.Ports;
using System.Linq;
using UnityEngine;
using System.Diagnostics;
using Solvira;

namespace Solvira.Device.Platform.Internal.MotionVR
{
    /** Generic state
    * Parent of every states of the device. 
    * Used as constructor to handle generic behaviours and methods
    * @see Solvira.Utility.StateMachine.State
    */
    public abstract class MotionVRState : Solvira.Utility.StateMachine.State
    {
        /**
		 * Get the current state as a State enum integer.
		 * 
		 * @return State
		 */
        public virtual Solvira.Device.Platform.State GetState()
        {
            // The state ID values are reused as the public State enum, so each subclass's
            // GetStateID must return a State member.
            return (Solvira.Device.Platform.State)this.GetStateID();
        }
    }

    /// <summary>
    /// Polls COM8 every half second; in optional usage it gives up after 15 seconds with Stop(NotFound),
    /// otherwise it keeps polling.
    /// </summary>
    public class MotionVRState_Research : MotionVRState
    {
        //#class fields
        private Stopwatch timer;
        /// <summary>
        /// Elapsed seconds at the last poll; 0 forces a poll on the next Process.
        /// </summary>
        private float lastResearchTime;
        private float duration = 15.0f;

        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Research", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            timer = new Stopwatch();
            timer.Start();
            lastResearchTime = 0.0f;

            var comport = 8;
            if (SerialPort.GetPortNames().ToList().Find(x => x.EndsWith("COM" + comport.ToString())) == null)
            {
                SolviraPackageDebug.LogWarning("Can't find any device connected to the serial port COM" + comport.ToString(), "Waiting for connection...", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            }
        }

        public override Solvira.Utility.StateMachine.State Process()
        {
            if (MotionVR_Manager.IsShutdownInProgress())
            {
                return new MotionVRState_Closure();
            }
            // Shutdown is checked before the timeout, so a shutdown during research goes through
            // Closure rather than stopping as NotFound.
            if (PersistentSingleton<MotionVR_Manager>.Instance.usage == Usage.Optionnal)
            {
                if (timer.Elapsed.TotalSeconds > duration)
                {
                    SolviraPackageDebug.LogWarning("Timeout", "Can't open the serial port COM8.", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
                    return new Solvira.Utility.StateMachine.Stop((int)State.NotFound);
                }
            }
            // A poll at 1.2 s blocks the next until 1.7 s has elapsed. Each poll closes any port
            // and tries COM8 again, and success moves straight to Initialization.
            if (lastResearchTime <= 0.0f || (Mathf.Abs(lastResearchTime - (float)timer.Elapsed.TotalSeconds) >= 0.5f))
            {
                lastResearchTime = (float)timer.Elapsed.TotalSeconds;
                (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).OpenSerialPort(8);
                
                if ((MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).IsSerialPortReady())
            {
                    
                return new MotionVRState_Initialization();
            }
            }

            return base.Process();
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Research", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
        }

        public override int GetStateID()
        {
            return (int)State.Searching;
        }
    }

    public class MotionVRState_Initialization : MotionVRState
    {
        //#class fields
        private Stopwatch timer;
        private float duration = 5.0f;

        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Initialization", verbose: MotionVR_Manager.Verbose, context: "MotionVR");

            // Detection is reported as soon as the port is open, before any frame is sent.
            PatientManager.Settings.DeviceSettings.MotionVRDetected();
            
            timer = new Stopwatch();
            timer.Start();
            // Slow speed 0.02 is set before the neutral pose, so the move to it happens at slow
            // speed. Send failures are logged, and the five-second timer still runs.
            try
            {
                (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendInitToMotionVR(0.02f);
                (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendLogicialModifiersToMotionVR(new LogicalModifiers(0.0f, 0.0f, 0.0f));
            }
            catch (Exception e)
            {
                SolviraPackageDebug.LogException("Exception catched on platfrom intialization", e, context: "MotionVR");
            }
        }

        public override Solvira.Utility.StateMachine.State Process()
        {
            // The timeout is checked first, so after five seconds the state moves to Running even
            // if an emergency stop or shutdown is pending; Running checks them again on its next
            // Process.
            if (timer.Elapsed.TotalSeconds > duration)
            {
                return new MotionVRState_Running();
            }
            (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendLogicialModifiersToMotionVR(new LogicalModifiers(0.0f, 0.0f, 0.0f));
            if (MotionVR_Manager.IsEmergencyStop())
            {
                return new MotionVRState_EmergencyStop();
            }
            if (MotionVR_Manager.IsShutdownInProgress())
            {
                return new MotionVRState_Closure();
            }
            return base.Process();
        }

        /// <summary>
        /// Exit restores full speed with SendInitToMotionVR(1.0f), which sends FFFF, on every way
        /// out. That includes moves into EmergencyStop or Closure, which may then set slow speed
        /// again.
        /// </summary>
        public override void Exit()
        {
            (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendInitToMotionVR(1.0f);
            SolviraPackageDebug.Log("Exit State_Initialization", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
        }

        public override int GetStateID()
        {
            return (int)State.Initialization;
        }
    }

    public class MotionVRState_Running : MotionVRState
    {
        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Running", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
        }

        public override Solvira.Utility.StateMachine.State Process()
        {
            try
            {

                // Emergency stop is checked before shutdown, so it wins when both are reported.
                if (MotionVR_Manager.IsEmergencyStop())
            {
                return new MotionVRState_EmergencyStop();
            }

            if (MotionVR_Manager.IsShutdownInProgress())
            {
                return new MotionVRState_Closure();
            }

                // A closed port is retried on every Process while in Running, without the 0.5 s
                // spacing used in Research.
                if (!(MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).IsSerialPortReady())
                {
                    (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).OpenSerialPort(8);
                }
            }
            catch (Exception)
            {
                (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).CloseSerialPort();
                // Any exception from the checks or the reopen closes the port, so the next Process
                // retries from a null port.
                SolviraPackageDebug.LogError("Connection lost", context: "MotionVR");
            }
            return base.Process();
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Running", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
        }

        public override int GetStateID()
        {
            // Reports ConnectionLost instead of Running while the port is not open.
            if (!(MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).IsSerialPortReady())
            {
                return (int)State.ConnectionLost;
            }
            return (int)State.Running;
        }
    }

    /// <summary>
    /// Shutdown: slow speed, hold the neutral value for the first third of 5 seconds, then send 0
    /// (clamped to 512), and quit as Disabled at the timeout or when the port drops.
    /// </summary>
    public class MotionVRState_Closure : MotionVRState
    {
        //#class fields
        private Stopwatch timer;
        private float duration = 5.0f;

        public override void Enter()
        {
            SolviraPackageDebug.Log("[MotionVR] Enter State_Closure", verbose: MotionVR_Manager.Verbose, context: "MotionVR", additional: "Release version");

            try
            {
                // Frames are sent only when a port is already open. OpenSerialPort then closes and
                // reopens COM8 before slow speed and the hold value are written.
                if ((MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).IsSerialPortReady())
                {
                    (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).OpenSerialPort(8);
                    (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendInitToMotionVR(0.02f);
                    (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendLogicalValuesToMotionVR(new int[] { 40958, 40958, 40958, 40958 });
                }

            }
            catch (Exception e)
            {
                SolviraPackageDebug.LogException("[MotionVR] Exception catched on platform closure", e, context: "MotionVR");
            }
            
            // The timer starts after the sends, so time spent writing does not shorten the
            // five-second window.
            timer = new Stopwatch();
            timer.Start();
        }

        public override Solvira.Utility.StateMachine.State Process()
        {
            // A lost port quits at once; 5 / 3 ≈ 1.67 s separates the hold phase from the lowering
            // phase.
            if (timer.Elapsed.TotalSeconds > duration || !(MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).IsSerialPortReady())
            {
                return new Solvira.Utility.StateMachine.Quit((int)State.Disabled);
            }
            else if (timer.Elapsed.TotalSeconds < duration * 1.0f / 3.0f)
            {
                (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendLogicalValuesToMotionVR(new int[] { 40958, 40958, 40958, 40958 });
            }
            else
            {
                (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendLogicalValuesToMotionVR(new int[] { 0, 0, 0, 0 });
            }
            return base.Process();
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Closure", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            // The port is closed only if still open, leaving it null for QuitAllowed and any later
            // send.
            if ((MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).IsSerialPortReady())
            {
                (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).CloseSerialPort();
            }
        }

        public override int GetStateID()
        {
            return (int)State.Closing;
        }
    }

    public class MotionVRState_EmergencyStop : MotionVRState
    {
        /// <summary>
        /// Per-instance flag, so the slow-speed command is sent once per entry into this state
        /// rather than on every Process.
        /// </summary>
        private bool _slowModeEnabled = false;

        public override Solvira.Utility.StateMachine.State Process()
        {

            // Without an override height the state sends nothing and only delegates to the base
            // Process.
            var emergencyHeight = MotionVR_Manager.GetEmergencyOverridedHeight();

            if (emergencyHeight.HasValue)
            {
                if (!_slowModeEnabled)
                {
                    (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendInitToMotionVR(0.02f);
                    _slowModeEnabled = true;
                SolviraPackageDebug.Log("Emergency movement required, set speed to 0.02%", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            }

                // The height is clamped to 0–1 and scaled like a cylinder value: 0.25 gives
                // 16383.75, rounded to 16384, and 1 gives 65535, which SendLogicalValuesToMotionVR
                // cuts to 64511. The same value goes to all four cylinders on every Process.
                int sentValueToCylinders = Mathf.RoundToInt(Mathf.Clamp01(emergencyHeight.Value) * 65535.0f);
                (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR).SendLogicalValuesToMotionVR(new int[] { sentValueToCylinders, sentValueToCylinders, sentValueToCylinders, sentValueToCylinders });
            }

            return base.Process();
        }

        public override int GetStateID()
        {
            return (int)State.EmergencyStop;
        }
    }
}
