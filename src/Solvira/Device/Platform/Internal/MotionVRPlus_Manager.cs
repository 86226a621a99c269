using UnityEngine;
using Solvira;
using Solvira.Device.Platform.Internal.MotionVRPlus;

namespace Solvira.Device.Platform.Internal
{
    public class MotionVRPlus_Manager : PersistentSingleton<MotionVRPlus_Manager>
    {
        protected DynamicSurgeDevice_MotionVRPlus surgeDevice;

        private SurgeData _wantedData;
        private SurgeData _dataFromInputs;
        private SurgeData _sentData;
        private SurgeData _initialData;
        private bool _shutdownInProgress;

        // Force a stop, no matter what was set with packetsReceiver
        private bool _forceStop;        

        public Usage usage { get { return Tools.Projects.GetProject()?.PackageData?.motionVRplus_usage ?? default(Usage); } }
        public bool verbose { get { return Tools.Projects.GetProject()?.PackageData?.motionVRplus_verbose ?? false; } }

        protected override void Awake()
        {
            base.Awake();
            // A duplicate instance stops here and must not create a second device or subscribe to
            // quit again.
            if (DuplicatedSingleton)
            {
                return;
            }
            surgeDevice = CreateGameObjectWithComponent<DynamicSurgeDevice_MotionVRPlus>();
            // This is subscribed once per surviving instance, so the device can veto or delay
            // quitting.
            Application.wantsToQuit += CurrentSurgeDevice.WantsToQuit;
            // Defaults are set before Initialize so that GetDataToSend and GetInitialData have
            // values before the first Update.
            _dataFromInputs = new SurgeData(0, 1);
            // The initial data is only a default; Activate replaces it. RestartResearch reuses
            // whatever was stored last.
            _initialData = new SurgeData(0, 0.1f);
            _wantedData = new SurgeData(0, 1f);
            CurrentSurgeDevice.Initialize();
        }

        private void Update() {
            _dataFromInputs = GetDataFromInputs();
        }

        private T CreateGameObjectWithComponent<T>() where T : Component
        {
            // Créer un GameObject avec le nom du type T
            GameObject deviceObject = new GameObject(typeof(T).ToString());

            // Ajouter un composant T à ce GameObject
            deviceObject.transform.SetParent(transform);
            return deviceObject.AddComponent<T>();
        }

        // Return _sentData, it correspond to what was really sent
        public static SurgeData GetSentData()
        {
            if (Instance == null) return new SurgeData(0, 1);
            // Returns the stored reference, not a copy, so callers see later SetSentData updates
            // only if they call again. A (0, 1) pair is the fallback whenever no data has been
            // recorded yet.
            return Instance?._sentData ?? new SurgeData(0, 1);
        }

        public static void SendRealSurgePosition(float position)
        {
            SendSurgeData(CurrentSurgeDevice.ConvertFromRealPosition(position));
        }

        public static void SendRealSurgePositionAndSpeed(float position, float speed) {
            SendSurgeData(new SurgeData(
                CurrentSurgeDevice.ConvertFromRealPosition(position),
                CurrentSurgeDevice.ConvertFromRealSpeed(speed)));
        }

        public static void SendRealSurgeSpeed(float speed) {
            SendSurgeSpeed(CurrentSurgeDevice.ConvertFromRealSpeed(speed));
        }

        public static void SendSurgeSpeed(float speed)
        {
            // Emergency stop is owned by MotionVR_Manager, so this also throws if that singleton
            // has no instance.
            if (IsEmergencyStop())
            {
                return;
            }
            // Only the speed changes here; the surge position and the force-stop flag are left as
            // they were.
            Instance._wantedData.Speed = speed;
        }


        public static void SendSurgeData(float surge)
        {
            // If emergency stop enabled, can't send data
            if (IsEmergencyStop())
            {
                return;
            }

            // avoid to be in forceStop=true if send is activated
            Instance._forceStop = false;
            Instance._wantedData.Surge = surge;
        }

        public static void SendSurgeData(SurgeData data)
        {
            // Speed is applied before surge so that both are rejected together while the emergency
            // stop holds.
            SendSurgeSpeed(data.Speed);
            SendSurgeData(data.Surge);
        }

        public static void StopMoving()
        {
            Instance._forceStop = true;
        }

        // To know if MotionVR has been found in the bluetotth found devices
        public static bool IsFound()
        {
            // This covers every state that implies the device was seen. Disconnected and Disabled
            // are the only ones that count as not found.
            return IsReady()
                || GetState() == State.Initialization
                || GetState() == State.ConnectionLost
                || GetState() == State.EmergencyStop
                || GetState() == State.Closing;
        }

        // To now if MotionVR is ready to send and receive data (Connected AND Initialized)
        public static bool IsReady()
        {
            return GetState() == State.Running;
        }

        /// <summary>
        /// Activate the device, if needed
        /// This is the first step of the activation process: initialize bluetooth and look for the devices
        /// </summary>
        internal static void Activate(SurgeData initialData)
        {
            if (Instance == null) return;
            SolviraPackageDebug.Log("Activation", "", Verbose, new[] { "MotionVR+" });

            Instance._initialData = initialData;

            if (CurrentSurgeDevice != null)
            {
                CurrentSurgeDevice.Activate();
            }
        }

        /// <summary>
        /// Retry to activate the MotionVR to find the devices
        /// </summary>
        internal static void RestartResearch()
        {
            SolviraPackageDebug.Log("Restart research", "", Verbose, new[] { "MotionVR+" });
            if (Instance)
            {
                // Reactivation is attempted only from Disconnected or Disabled, so a retry never
                // interrupts an ongoing connection.
                if (GetState() == State.Disconnected || GetState() == State.Disabled)
                {
                    Activate(Instance._initialData);
                }
            }
        }

        /// <summary>
        /// Get the current state
        /// </summary>
        /// <returns></returns>
        internal static State GetState()
        {
            return CurrentSurgeDevice?.GetState() ?? State.Disabled;
        }

        /// <summary>
        /// Define if the state is Closing or not
        /// State.Closing occurs when the user wants to close the application
        /// This state is inhibiting all MotionVR's bluetooth setting things for a quicker shutdown
        /// </summary>
        internal static bool IsClosing()
        {
            return GetState() == State.Closing;
        }

        /// <summary>
        /// Define if the MotionVR is in emergency stop or not
        /// MotionVR emergency stop state is triggered by dynamicPlatforms
        /// </summary>
        internal static bool IsEmergencyStop()
        {
            return MotionVR_Manager.IsEmergencyStop();
        }

        internal static bool IsShutdownInProgress()
        {
            return Instance._shutdownInProgress;
        }

        internal static bool IsInitializationInProgress()
        {
            return GetState() == State.Initialization;
        }

        public static SurgeData GetDataToSend()
        {
            if (!Instance) return new SurgeData(0f, 1);

            if (MotionVR_Manager.ManualControlEnabled)
            {
                // Manual control is a MotionVR_Manager setting, so turning it on there also
                // replaces the wanted surge with keypad/joystick input here.
                return Instance._dataFromInputs ?? new SurgeData(0f, 1);
            }

            return Instance._wantedData ?? new SurgeData(0f, 1);
        }

        internal static SurgeData GetDataFromInputs()
        {
            // Surge is 1 only while KeypadDivide or JoystickButton3 is held, otherwise 0. Speed is
            // always 1.
            return new(
                MotionVR_Manager.GetAxisRaw(false,
                Input.GetKey(KeyCode.KeypadDivide) || Input.GetKey(KeyCode.JoystickButton3),
                0, 1, 0),
                1f
            );
        }

        internal static SurgeData GetInitialData()
        {
            return Instance?._initialData ?? new SurgeData(0.0f, 1f);
        }

        internal static void SetSentData(SurgeData data)
        {
            // Stores a copy so later changes by the caller to the passed object do not alter what
            // is reported as sent.
            Instance._sentData = new SurgeData(data);
        }

        private void OnApplicationQuit()
        {
            // The flag is set before CloseDevice so checks made during closing already see the
            // shutdown.
            _shutdownInProgress = true;
            if (CurrentSurgeDevice != null)
            {
                CurrentSurgeDevice.CloseDevice();
            }
        }

        public static DynamicSurgeDevice_MotionVRPlus CurrentSurgeDevice
        {
            get
            {
                if (PersistentSingleton<MotionVRPlus_Manager>.Instance == null) {
                    return null;
                }
                return PersistentSingleton<MotionVRPlus_Manager>.Instance.surgeDevice;
            } 
        }

        public static bool Verbose 
        { 
            get 
            {
                if(PersistentSingleton<MotionVRPlus_Manager>.Instance == null) {
                    return false;
                }
                return PersistentSingleton<MotionVRPlus_Manager>.Instance.verbose;
            }
        }

        public static bool MovementCanceled
        {
            get {
                // There is no null check here, so this throws when no manager instance exists.
                return PersistentSingleton<MotionVRPlus_Manager>.Instance._forceStop;
            }
            internal set
            {
                PersistentSingleton<MotionVRPlus_Manager>.Instance._forceStop = value;
            }
        }
    }
}
