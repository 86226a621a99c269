namespace Solvira.Device.Platform.Internal.MotionVRPlus
{
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Solvira.PatientManager.Settings;
    using Solvira.Utility;
    using Debug = UnityEngine.Debug;
    using Mathf = UnityEngine.Mathf;

    /*
	 * Class handling the access to the physical actuator
	 *
	 * Designed as a singleton in this current implementation in order to simplify the interfaces used by other objects accessing this class.
	 * This is a proper design choice as only one MotionVR+ device is expected per application (the communication is a COM port with a fixed name).
	 * A generic device manager would be a more robust and "clean" approach, especially if we wanted multiple surge devices or various types.
	 */

    public class DynamicSurgeDevice_MotionVRPlus : UnityEngine.MonoBehaviour
    {
        /*** Singleton stuff ***/
        public static DynamicSurgeDevice_MotionVRPlus Current => MotionVRPlus_Manager.CurrentSurgeDevice;

        /*** Parameter ***/
        internal float MaxSurgeAmplitude = 0.07f;   // In m (Default value. Will be overwritten by Initialize function)
        internal float MaxSpeedValue = 0.2f;        // In relative (Default value. Will be overwritten by Initialize function)

        /* Device state */       
        protected ThreadController _threadController;
        protected StateMachine _threadStateMachine;
        protected SCN6_SocketCommunication _scn6;


        /*** Constants ***/
        // Output values for the actuator
        const int ACTUATOR_POSITION_LOGIC_MIN = 0;
        /// <summary>
        /// Position logic runs negative: a relative surge of 0 maps to 0 and a full surge of 1 maps
        /// to -7000, so more travel means a more negative command.
        /// </summary>
        const int ACTUATOR_POSITION_LOGIC_MAX = -7000;
        /// <summary>
        /// Speed commands are kept within 100..7500; a relative speed of 0 still sends 100, so the
        /// actuator is never commanded to speed zero.
        /// </summary>
        const int ACTUATOR_SPEED_LOGIC_MIN = 100;
        const int ACTUATOR_SPEED_LOGIC_MAX = 7500;

        /*** Functions ***/
        public virtual void Initialize()
        {
            // Project settings override the defaults; any missing link in the chain falls back to
            // the same values as the field initialisers.
            MaxSurgeAmplitude = Tools.Projects.GetProject()?.PackageData?.motionVRplus_scn6Settings?.maxSurgeAmplitude ?? 0.07f; // Default value if not specified
            MaxSpeedValue = Tools.Projects.GetProject()?.PackageData?.motionVRplus_scn6Settings?.maxSpeedValue ?? 0.2f; // Default value if not specified
            _threadStateMachine = new StateMachine(null);
            _threadController = null;
        }

        /// <summary>
        /// Runs off the Unity main thread. It drives the state machine at about one step per 100 ms
        /// and exits once the machine stops running.
        /// </summary>
        protected virtual void Thread()
        {
            // With no usage configured the thread returns at once and the state machine stays as
            // built in Initialize.
            if (PersistentSingleton<MotionVRPlus_Manager>.Instance.usage == Usage.None)
                return;
            SolviraPackageDebug.Log("Thread started !", "", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });

            _threadStateMachine = new StateMachine(new MotionVRPlusState_Research());

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (_threadStateMachine.IsRunning())
            {
                _threadStateMachine.Process();

                // Sleeps only for what is left of the 100 ms slot: a step taking 30 ms is followed
                // by a 70 ms sleep, and a step taking 120 ms gets no sleep.
                if (stopwatch.ElapsedMilliseconds < 100f)
                    System.Threading.Thread.Sleep(Mathf.RoundToInt(100f - stopwatch.ElapsedMilliseconds));
                stopwatch.Restart();
            }
        }

        public virtual void Activate()
        {
            SolviraPackageDebug.Log("Activate device", "SCN6 actuators", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
            if (_threadController == null)
            {
                _threadController = ThreadController.Instantiate(transform, "MotionVRPlus_ThreadController");
            }

            // Guards against starting a second search thread when Activate is called again while
            // the first is still running.
            if (!_threadController.IsRunning())
            {
                // Start a new thread to search for devices without freezing Unity
                _threadController.StartThread(Thread);
            }
        }

        
        public virtual State GetState()
        {
            // A missing or stopped state machine reads as Disabled, whatever the last state ID
            // was.
            if (_threadStateMachine == null || !_threadStateMachine.IsRunning())
                return State.Disabled;
            return (State)_threadStateMachine.GetStateID();
        }

        public float ConvertFromRealSpeed(float realSpeed)
        {
            // Real speed is divided by MaxSpeedValue and clamped to 0..1. With the default 0.2, a
            // real speed of 0.1 gives 0.5.
            return Mathf.Clamp01(realSpeed / MaxSpeedValue);
        }

        public float ConvertFromRealPosition(float realPosition)
        {
            // With the default 0.07 m amplitude, 0.035 m gives 0.5. Negative input gives 0 and
            // anything past the amplitude gives 1.
            return Mathf.Clamp01(realPosition / MaxSurgeAmplitude);
        }

        public float ConvertToRealSpeed(float relativeSpeed)
        {
            return Mathf.Clamp(relativeSpeed * MaxSpeedValue, 0, MaxSpeedValue);
        }

        public float ConvertToRealPosition(float relativePosition)
        {
            return Mathf.Clamp(relativePosition * MaxSurgeAmplitude, 0, MaxSurgeAmplitude);
        }

        /*** SCN6 communication functions ***/
        internal bool IsSCN6Ready()
        {
            return _scn6 != null && !_scn6.FailureHappened && _scn6.State == State.Running;
        }

        internal SCN6_SocketCommunication GetSCN6()
        {
            return _scn6;
        }

        /*
         * Tries to open the serial port, returns null if the serial port can't be opened
         */
        internal Task<string> OpenSCN6(ushort portIndex)
        {
            // Returns null, not a task, when no port name ends with COMn, so callers must check for
            // null before awaiting.
            if (SerialPort.GetPortNames().ToList().Find(x => x.EndsWith("COM" + portIndex.ToString())) == null)
                return null;

            // Any earlier connection is closed as an emergency before the new one replaces it. The
            // close is not awaited, and leaves the new connection in place.
            if (_scn6 != null)
                CloseSCN6(true);

            _scn6 = new SCN6_SocketCommunication();
            // Returns null when the new connection already reports a failure.
            return _scn6?.FailureHappened == false ? _scn6.Initialize(portIndex) : null;
        }

        internal async Task<bool> SendCurrentSettings()
        {
            // A cancelled movement sends only a stop. No speed or position goes out and the sent
            // data is not recorded.
            if (MotionVRPlus_Manager.MovementCanceled)
                return await SendStopToActuator();
            SurgeData data = MotionVRPlus_Manager.GetDataToSend();
            Task<bool> speedSent;
            // SendSpeedToActuator returns null when the speed has not changed, so the speed is
            // awaited only when a command was actually sent.
            if ((speedSent = SendSpeedToActuator(data.Speed)) != null)
                await speedSent;
            // The data is recorded as sent, and true returned, only when the move went through.
            if (!await SendSurgeToActuator(data.Surge))
                return false;
            MotionVRPlus_Manager.SetSentData(data);
            return true;
        }

        protected float previousSpeedSent = -1;

        internal Task<bool> SendSpeedToActuator(float speed)
        {
            // The last speed sent is cached so repeated identical speeds are skipped. It starts at
            // -1 so the first speed is always sent.
            if (previousSpeedSent != speed)
            {
                previousSpeedSent = speed;
                return _scn6.SendData(SCN6_SocketCommunication.MessageType.SetSpeedSCN6, ActuatorSpeed(speed));
            }
            return null;
        }

        internal Task<bool> SendSurgeToActuator(float surge)
        {
            return _scn6.SendData(SCN6_SocketCommunication.MessageType.MoveSCN6, ActuatorDelta(surge));
        }

        internal Task<bool> SendStopToActuator()
        {
            return _scn6.SendData(SCN6_SocketCommunication.MessageType.StopMoveSCN6, "");
        }

        internal async Task CloseSCN6(bool emergency = false)
        {
            // Closes only a connection that is running and has not failed. A failed connection is
            // left assigned to _scn6, and so is one opened while this one closes.
            if (IsSCN6Ready())
            {
                var scn6 = _scn6;
                string log = await scn6.Close(emergency);
                if (_scn6 == scn6)
                    _scn6 = null;

                SolviraPackageDebug.Log("SCN6 closed", log, MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
            }
        }

        internal static string ActuatorSpeed(float speed)
        {
            // The relative speed is scaled by 7500 and clamped, so 0.5 gives 3750 and 0.01 gives
            // 100.
            return ((int)Mathf.Clamp(ACTUATOR_SPEED_LOGIC_MAX * speed, ACTUATOR_SPEED_LOGIC_MIN, ACTUATOR_SPEED_LOGIC_MAX)).ToString();
        }

        internal static string ActuatorDelta(float delta)
        {
            // The input is first clamped to 0..1, then scaled onto 0..-7000 and formatted with no
            // decimals. For example, 0.5 gives -3500.
            return Mathf.Clamp(Mathf.Clamp01(delta) * ACTUATOR_POSITION_LOGIC_MAX, ACTUATOR_POSITION_LOGIC_MAX, ACTUATOR_POSITION_LOGIC_MIN).ToString("F0");
        }


        /*
         *  Called when the application asks the device to stop
         */
        public bool WantsToQuit()
        {
            return QuitAllowed(false);
        }

        /*
         *  Called to force the device to stop
         */
        public virtual void ForcedClosure()
        {
            if (_threadController != null && _threadController.IsRunning())
            {
                _threadController.StopThread();
            }
            _threadStateMachine?.ForceState(null);
            // The close is started but not awaited, so the port may still be closing when this
            // method returns.
            CloseSCN6(true);
        }

        /*
         *  Called when the application asks the device to stop to check if the closure is authorized
         */
        public virtual bool QuitAllowed(bool silentMode = true)
        {
            // An emergency stop always allows quitting and forces the device closed first.
            if (MotionVRPlus_Manager.IsEmergencyStop())
            {
                if (!silentMode)
                    SolviraPackageDebug.Log("Authorized closure", "emergency stop", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
                ForcedClosure();
                return true;
            }

            // While the device is found and the state machine is still running, quitting is
            // refused so the shutdown states can finish first.
            if (_threadStateMachine.IsRunning() && MotionVRPlus_Manager.IsFound())
            {
                if (!silentMode)
                    SolviraPackageDebug.Log("Blocked closure", "Homing needed", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
                return false;
            }

            if (_threadController != null && _threadController.IsRunning())
            {
                _threadController.StopThread();
            }

            if (!silentMode)
                SolviraPackageDebug.Log("Authorized closure", "Homing ended", MotionVRPlus_Manager.Verbose, new[] { "MotionVR+" });
            return true;
        }

        /*
         *  MonoBehaviors events : Don't use them !
         *  They're called multiple times for unknown reasons.
         */
        /* Called when the device is closed */
        public void CloseDevice()
        {
        }
    }
}
