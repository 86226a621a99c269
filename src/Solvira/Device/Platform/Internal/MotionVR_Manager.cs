/*
 * Persistent singleton that owns the dynamic platform device components, selects the current one
 * from the device settings, and every frame chooses which logical modifiers to push: keyboard and
 * joystick inputs in manual control, the StaticVR centre of pressure in flexible mode, otherwise
 * the last value given through SendModifiers or SendRawModifiers. Update sends only while the
 * device state is Running and quitting has not begun. Emergency stop combines a flag latched here
 * with the device's own state. The static Factor properties read and write per-axis factors on
 * whichever device is current, and OnApplicationQuit raises the shutdown flag before closing that
 * device.
 */
using Solvira;
using Solvira.Device.Platform.Internal.MotionVR;
using System.Collections.Generic;
using UnityEngine;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;

namespace Solvira.Device.Platform.Internal
{
    public class MotionVR_Manager : PersistentSingleton<MotionVR_Manager>
    {
        /// <summary>
        /// Device components, indexed by the integer value of the DynamicPlatformDevice setting;
        /// the empty list is replaced in Awake.
        /// </summary>
        protected List<DynamicPlatformDevice_Base> dynamicPlatformDevices = new();

        /// <summary>
        /// Read from the project package data on every access; falls back to the default Usage when
        /// the project or its package data is null.
        /// </summary>
        public Usage usage { get { return Tools.Projects.GetProject()?.PackageData?.motionVR_usage ?? default(Usage); } }
        /// <summary>
        /// Gates the ManualControlEnabled setter: while false, manual control cannot be turned on.
        /// </summary>
        public bool allowManualControl { get { return Tools.Projects.GetProject()?.PackageData?.motionVR_allowManualControl ?? false; } }
        public bool verbose { get { return Tools.Projects.GetProject()?.PackageData?.motionVR_verbose ?? false; } }

        /// <summary>
        /// Null until the first SendModifiers or SendRawModifiers call; GetLogicalModifierToSend
        /// reads null as all zeros.
        /// </summary>
        protected LogicalModifiers _wantedModifier;
        protected LogicalModifiers _sentModifier;
        /// <summary>
        /// Refreshed at the start of every Update from the keyboard and joystick.
        /// </summary>
        protected LogicalModifiers _logicalModifiersFromInputs;
        /// <summary>
        /// Flexible mode and manual control are exclusive: setting either one to true clears the
        /// other.
        /// </summary>
        protected bool _flexibleModeEnabled;
        protected bool _manualControlEnabled;


        private bool _shutdownInProgress;
        /// <summary>
        /// Latched by SetEmergencyStop; no member of this class sets it back to false.
        /// </summary>
        private bool _isEmergencyStopEnabled;
        /// <summary>
        /// Cleared on each SetEmergencyStop and filled by ForceHeightInEmergency.
        /// </summary>
        private float? _emergencyOverrideHeight;

        public static bool FlexibleModeEnabled {
            get {
                if (!Instance) return false;
                return Instance._flexibleModeEnabled;
            }
            // Requires a live Instance; setting false leaves manual control unchanged.
            set {
                Instance._flexibleModeEnabled = value;
                if(value) Instance._manualControlEnabled = false;
            }
        }

        public static bool ManualControlEnabled
        {
            get
            {
                if (!Instance) return false;
                return Instance._manualControlEnabled;
            }
            // When the project disallows manual control, any value, true included, leaves it
            // false. Enabling clears flexible mode; disabling does not restore it.
            set
            {
                if (!Instance.allowManualControl)
                {
                    Instance._manualControlEnabled = false;
                    return;
                }

                Instance._manualControlEnabled = value;

                if (value)
                {
                    Instance._flexibleModeEnabled = false;
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // A duplicate instance stops here, so it never builds device objects or hooks the quit
            // event.
            if (DuplicatedSingleton)
            {
                return;
            }

            // The list order must match the DynamicPlatformDevice enum values, because
            // CurrentDynamicPlatformDevice indexes it by that cast. Entries 0 and 1 are the same
            // DynamicPlatformDevice_MotionVR, so finding the surge actuator (MOTIONVR becoming
            // MOTIONVRPLUS) keeps the running platform.
            var motionVR = CreateGameObjectWithComponent<DynamicPlatformDevice_MotionVR>();
            dynamicPlatformDevices = new List<DynamicPlatformDevice_Base> {
                //MotionVR device
                motionVR,
                //MotionVR+ device
                motionVR,
                CreateGameObjectWithComponent<DynamicPlatformDevice_MotionSystem>(),
            };

            // With no device configured there is nothing to hold the quit for.
            if (CurrentDynamicPlatformDevice != null)
                Application.wantsToQuit += CurrentDynamicPlatformDevice.WantsToQuit;
            // Starts at zeros so a modifier exists before the first Update reads the inputs.
            _logicalModifiersFromInputs = new LogicalModifiers(0f, 0f, 0f);
            if (CurrentDynamicPlatformDevice != null)
            {
                CurrentDynamicPlatformDevice.Initialize();
            }
        }

        /// <summary>
        /// Inputs are refreshed before the modifier is chosen, so manual control uses this frame's
        /// keys; the modifier is computed even when the device is not ready but sent only in the
        /// Running state.
        /// </summary>
        private void Update()
        {
            _logicalModifiersFromInputs = GetModifiersFromInputs();
            // Unity's implicit bool check, so a destroyed device component also counts as absent.
            if (CurrentDynamicPlatformDevice)
            {
                LogicalModifiers logicalModifiersWanted = GetLogicalModifierToSend();

                // If dynamic platform ready and not shutting down, send data
                if (IsReady() && !IsShutdownInProgress())
                {
                    CurrentDynamicPlatformDevice.Send(logicalModifiersWanted);
                }
            }
        }

        /// <summary>
        /// Each device gets its own GameObject parented under the manager, so it is destroyed
        /// together with the manager.
        /// </summary>
        private T CreateGameObjectWithComponent<T>() where T: Component
        {
            // Créer un GameObject avec le nom du type T
            GameObject deviceObject = new GameObject(typeof(T).ToString());

            // Ajouter un composant T à ce GameObject
            deviceObject.transform.SetParent(this.transform);
            return deviceObject.AddComponent<T>();
        }

        public static LogicalModifiers GetSentModifiers()
        {
            // Zeros when there is no instance or nothing has been recorded through
            // SetSentLogicalModifiers yet.
            if (!Instance || Instance._sentModifier == null) return new LogicalModifiers(0f, 0f, 0f);
            return Instance._sentModifier;
        }

        /// <summary>
        /// The stored value is used as is by GetLogicalModifierToSend, so calling SendModifiers
        /// once scales it once.
        /// </summary>
        public static void SendModifiers(LogicalModifiers wantedModifier)
        {
            // Factors are applied once here, and none without a device. GetLogicalModifierToSend
            // returns the stored value as is, so it is not scaled again.
            Instance._wantedModifier = ApplyFactors(wantedModifier);
        }
        /// <summary>
        /// Stores the value unscaled; nothing later applies the device factors to it.
        /// </summary>
        public static void SendRawModifiers(LogicalModifiers wantedModifier)
        {
            Instance._wantedModifier = wantedModifier;
        }

        // To know if MotionVR has been found in the bluetotth found devices
        public static bool IsFound()
        {
            // True for every state reached after the device was discovered: Running,
            // Initialization, ConnectionLost, EmergencyStop and Closing; any other state, such as
            // Disconnected or Disabled, gives false.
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
        internal static void Activate()
        {
            // With no current device this call only writes the log entry.
            SolviraPackageDebug.Log("Activation", "", Verbose, new[] { "MotionVR" });
            if (CurrentDynamicPlatformDevice != null)
            {
                CurrentDynamicPlatformDevice.Activate();
            }
        }

        /// <summary>
        /// Retry to activate the MotionVR to find the devices
        /// </summary>
        internal static void RestartResearch()
        {
            SolviraPackageDebug.Log("Restart research", "", Verbose, new[] { "MotionVR" });
            // Any other state, Running included, leaves the device untouched.
            if (GetState() == State.Disconnected || GetState() == State.Disabled)
            {
                Activate();
            }
        }

        /// <summary>
        /// Get the current state
        /// </summary>
        /// <returns></returns>
        internal static State GetState()
        {
            // Disabled whenever no device is selected.
            return CurrentDynamicPlatformDevice?.GetState() ?? State.Disabled;
        }

        /// <summary>
        /// SetFactorPreset sends the wanted adjustments percent to the current DynamicPlatformDevice
        /// </summary>
        internal static void SetFactorPreset(float percentage)
        {
            if (CurrentDynamicPlatformDevice != null)
            {
                CurrentDynamicPlatformDevice.SetFactorPreset(percentage);
            }
        }

        internal static bool IsPresetCoroutineRunning()
        {
           // False when no device is selected.
           return CurrentDynamicPlatformDevice?.IsPresetCoroutineRunning() ?? false;
        }

        /// <summary>
        /// MotionVR state is now Emergency Stop, the platform stops
        /// </summary>
        internal static void SetEmergencyStop()
        {
            SolviraPackageDebug.Log("Emergency stop", "", Verbose, new[] { "MotionVR" });
            // Clearing the override here means ForceHeightInEmergency must be called after
            // SetEmergencyStop to take effect.
            Instance._emergencyOverrideHeight = null;
            Instance._isEmergencyStopEnabled = true;
        }

        /// <summary>
        /// Define if thestate is Closing or not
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
            // True when either the device reports EmergencyStop or the latched flag is set;
            // reading the flag needs a live Instance.
            return GetState() == State.EmergencyStop || Instance._isEmergencyStopEnabled;
        }

        internal static bool IsShutdownInProgress()
        {
            return Instance._shutdownInProgress;
        }

        internal static bool IsInitializationInProgress()
        {
            return GetState() == State.Initialization;
        }

        /// <summary>
        /// Priority is manual control, then flexible mode, then the stored wanted value; the first
        /// two are scaled by the device factors on every call, the stored value is returned
        /// unscaled here.
        /// </summary>
        internal static LogicalModifiers GetLogicalModifierToSend()

        {
            if (!Instance)
            {
                return new LogicalModifiers(0f, 0f, 0f);
            }
            if (ManualControlEnabled)
            {
                // Uses the device without a null check; Update only calls this after confirming a
                // device exists.
                return CurrentDynamicPlatformDevice.ApplyFactors(Instance._logicalModifiersFromInputs);
            }

            if (FlexibleModeEnabled)
            {
                // The chosen CoP source is turned into modifiers and then scaled like manual
                // input.
                return CurrentDynamicPlatformDevice.ApplyFactors(GetModifiersFromStaticVR(StaticVR_Manager.UseOldCoPAverage));
            }

            return Instance._wantedModifier ?? new LogicalModifiers(0f, 0f, 0f);
        }

        /// <summary>
        /// Get the LogicalModifiers from the keyboard: Right, Left, Front, Rear, Up, Dowm
        /// </summary>
        internal static LogicalModifiers GetModifiersFromInputs()
        {
            // Vertical axis fills the first component and Horizontal the second; the third is -1
            // for keypad minus or button 4, +1 for keypad plus or button 5, 0 for neither, and -1
            // when both are held.
            return new LogicalModifiers(
                Input.GetAxisRaw("Vertical"),
                Input.GetAxisRaw("Horizontal"),
                GetAxisRaw(
                    Input.GetKey(KeyCode.KeypadMinus) || Input.GetKey(KeyCode.JoystickButton4),
                    Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.JoystickButton5),
                    -1, 1, 0)
            );
        }

        internal static float GetAxisRaw(bool minTrigger, bool maxTrigger, float min, float max, float defaultValue)
        {
            // The minimum trigger wins: with both true, GetAxisRaw(true, true, -1, 1, 0) returns
            // -1.
            return minTrigger?min:(maxTrigger?max:defaultValue);
        }

        /// <summary>
        /// Get the LogicalModifiers from the static platform feet pressure values
        /// </summary>
        internal static LogicalModifiers GetModifiersFromStaticVR(bool useOldCoPAverage)
        {
            Vector2 cop;
            // Both branches clamp through StaticVR_Manager.ClampCoP and map cop.y to the first
            // component and cop.x to the second with zero third; they differ only in the CoP
            // source.
            if (useOldCoPAverage)
            {
                cop = StaticVR_Manager.ClampCoP(StaticVR_Manager.GetOldFlexibleModeCoP());
                return new LogicalModifiers(cop.y, cop.x, 0f);
            }

            cop = StaticVR_Manager.ClampCoP(StaticVR_Manager.GetFlexibleModeCoP());
            return new LogicalModifiers(cop.y, cop.x, 0f);
        }

        internal static void SetSentLogicalModifiers(LogicalModifiers logicalModifiers)
        {
            // Stores a new instance built from the argument rather than the caller's reference.
            Instance._sentModifier = new LogicalModifiers(logicalModifiers);
        }

        internal static float GetMaximalHeaveFactor()
        {
            // MOTIONSYSTEM, or a ceiling below 1.8, keeps the full heave range of 1.
            if (DeviceSettings.GetDynamicPlatformDevice() == DynamicPlatformDevice.MOTIONSYSTEM || DeviceSettings.Singleton.room.ceilingHeight < 1.8f)
            {
                return 1f;
            }

            // Example with MaxHeaveAmplitude 0.2: roomSize is 0.45.
            float roomSize = 0.2f + 0.05f + (CurrentDynamicPlatformDevice?.MaxHeaveAmplitude ?? 0f);
            float patientHeight = 1.8f; // default
            Debug.LogWarning("Patient height is not defined and set to 1m80 by default. Please get it from the GPv3 inputs.");

            // Same example with a ceiling of 2.25: heightToFit = 0.45 + 1.8 - 2.2 = 0.05.
            float heightToFit = roomSize + patientHeight - (DeviceSettings.Singleton.room.ceilingHeight - 0.05f);
            // InverseLerp(0, 0.1, 0.05) is 0.5, so the factor is 0.5; a ceiling of 2.2 gives 0, a
            // ceiling of 2.3 or more gives 1 because InverseLerp clamps to 0..1. With no device
            // the range is 0 to 0, InverseLerp returns 0 and the factor is 1.
            float maxFactor = 1 - Mathf.InverseLerp(0, (CurrentDynamicPlatformDevice?.MaxHeaveAmplitude ?? 0f) / 2, heightToFit);

            if (heightToFit > 0)
            {
                // Logged only when the platform would need headroom the ceiling lacks.
                Debug.Log("Low ceiling height detected : " + DeviceSettings.Singleton.room.ceilingHeight + ". Max factor set to " + maxFactor);
            }

            return maxFactor;
        }

        internal static void ForceHeightInEmergency(float heightValue)
        {
            if (Instance != null)
            {
                // Ignored when no manager instance exists.
                Instance._emergencyOverrideHeight = heightValue;
            }
        }

        internal static float? GetEmergencyOverridedHeight()
        {
            // Null with no instance or when no height was forced since the last emergency stop.
            return Instance?._emergencyOverrideHeight;
        }

        internal static LogicalModifiers ApplyFactors(LogicalModifiers modifiers)
        {
            // Without a device the modifiers come back unchanged.
            return CurrentDynamicPlatformDevice?.ApplyFactors(modifiers) ?? modifiers;
        }

        private void OnApplicationQuit()
        {
            // Raised before closing so Update stops sending while the device shuts down.
            _shutdownInProgress = true;
            if (CurrentDynamicPlatformDevice != null)
            {
                CurrentDynamicPlatformDevice.CloseDevice();
            }
        }

        public static DynamicPlatformDevice_Base CurrentDynamicPlatformDevice
        {
            get
            {
                // Selection is recomputed from DeviceSettings on every access, so changing the
                // setting switches devices at once.
                if (Instance == null) {
                    return null;
                }
                // A Needed usage with no device chosen falls back to entry 0 and logs this warning
                // on every access.
                if (Instance.usage == Usage.Needed && DeviceSettings.GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE) {
                    Debug.LogWarning("DynamicPlatformDevice.NONE detected");
                    return Instance.dynamicPlatformDevices[0];
                }
                if(DeviceSettings.GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE) {
                    return null;
                }

                // An enum value with no list entry throws here; it is logged and treated as no
                // device.
                try
                {
                    return Instance.dynamicPlatformDevices[(int)DeviceSettings.GetDynamicPlatformDevice()];
                }
                catch (System.Exception e)
                {
                    SolviraPackageDebug.LogError("Can't access device " + (int)DeviceSettings.GetDynamicPlatformDevice(), e.Message, new[] { "MotionVR" });
                    return null;
                }
            }
        }

        public static float FactorGlobal
        {
            get
            {
                return CurrentDynamicPlatformDevice?._factorGlobal ?? 0f;
            }
            // Writes the same value to the global factor and all six axis factors, while the
            // getter reads only the global one; setting one axis afterwards makes them differ.
            set
            {
                if (CurrentDynamicPlatformDevice != null)
                {
                    CurrentDynamicPlatformDevice._factorGlobal = value;
                    CurrentDynamicPlatformDevice._factorFront = value;
                    CurrentDynamicPlatformDevice._factorRear = value;
                    CurrentDynamicPlatformDevice._factorLeft = value;
                    CurrentDynamicPlatformDevice._factorRight = value;
                    CurrentDynamicPlatformDevice._factorBottom = value;
                    CurrentDynamicPlatformDevice._factorTop = value;
                }
            }
        }

        public static float FactorFront
        {
            // Like the other axis getters, this returns 0 with no device, and the setter then does
            // nothing.
            get
            {
                return CurrentDynamicPlatformDevice?._factorFront ?? 0f;
            }
            set
            {
                if (CurrentDynamicPlatformDevice != null)
                {
                    CurrentDynamicPlatformDevice._factorFront = value;
                }
            }
        }

        public static float FactorRear
        {
            get
            {
                return CurrentDynamicPlatformDevice?._factorRear ?? 0f;
            }
            set
            {
                if (CurrentDynamicPlatformDevice != null)
                {
                    CurrentDynamicPlatformDevice._factorRear = value;
                }
            }
        }

        public static float FactorLeft
        {
            get
            {
                return CurrentDynamicPlatformDevice?._factorLeft ?? 0f;
            }
            set
            {
                if (CurrentDynamicPlatformDevice != null)
                {
                    CurrentDynamicPlatformDevice._factorLeft = value;
                }
            }
        }

        public static float FactorRight
        {
            get
            {
                return CurrentDynamicPlatformDevice?._factorRight ?? 0f;
            }
            set
            {
                if (CurrentDynamicPlatformDevice != null)
                {
                    CurrentDynamicPlatformDevice._factorRight = value;
                }
            }
        }

        public static float FactorTop
        {
            get
            {
                // Capped at 1 when read, although the setter stores any value unchanged;
                // FactorBottom does the same.
                return Mathf.Min(CurrentDynamicPlatformDevice?._factorTop ?? 0f, 1f);
            }
            set
            {
                if (CurrentDynamicPlatformDevice != null)
                {
                    CurrentDynamicPlatformDevice._factorTop = value;
                }
            }
        }

        public static float FactorBottom
        {
            get
            {
                return Mathf.Min(CurrentDynamicPlatformDevice?._factorBottom ?? 0f, 1f);
            }
            set
            {
                if (CurrentDynamicPlatformDevice != null)
                {
                    CurrentDynamicPlatformDevice._factorBottom = value;
                }
            }
        }

        public static bool Verbose 
        { 
            get 
            {
                // False when no manager instance exists, so logging stays quiet before Awake.
                if(PersistentSingleton<MotionVR_Manager>.Instance == null) {
                    return false;
                }
                return PersistentSingleton<MotionVR_Manager>.Instance.verbose;
            }
        }
    }
}
