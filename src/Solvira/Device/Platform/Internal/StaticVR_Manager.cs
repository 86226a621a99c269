/*
 * Keeps one persistent manager that creates three force-plate device components as its children at
 * startup. It exposes the selected device through static calls for state, centre of pressure,
 * weight, tare and activation. The selected device is looked up from the device setting on every
 * access, so most static methods return a neutral value (State.Disabled, Vector2.zero, 0 or null)
 * when no device is selected. Centre-of-pressure values meant for gameplay are scaled by
 * sensitivity, while the real and raw variants are not. On application quit the shutdown flag is
 * raised before the device is closed.
 */
using System.Collections.Generic;
using UnityEngine;
using Solvira.Device.Platform.Internal.StaticVR;
using UnityEngine.UI.Extensions;
using Solvira.PatientManager.Settings;

namespace Solvira.Device.Platform.Internal
{
    public class StaticVR_Manager : PersistentSingleton<StaticVR_Manager>
    {
        /// <summary>
        /// Filled in Awake. The position of each device in this list must match the integer value
        /// of its device setting, because CurrentForcePlateDevice indexes the list by casting that
        /// setting.
        /// </summary>
        protected List<ForcePlateDevice_Base> forcePlateDevices = new List<ForcePlateDevice_Base>();
        /// <summary>
        /// Only a starting value: Awake overwrites it with the project package value, or with 0.8
        /// when that value is unavailable.
        /// </summary>
        internal float flexibleModeSmoothnessDuration = 0.25f;
        public float sensitivity = 1f;
        /// <summary>
        /// These three read the project's package data on every access. When the project or its
        /// data is missing they fall back to default(Usage), a minimal weight of 2 and no verbose
        /// logging.
        /// </summary>
        public Usage usage => Tools.Projects.GetProject()?.PackageData?.staticVR_usage ?? default(Usage);
        public float minimalWeight => Tools.Projects.GetProject()?.PackageData?.staticVR_minimalWeight ?? 2;
        public bool verbose => Tools.Projects.GetProject()?.PackageData?.staticVR_verbose ?? false;

        /// <summary>
        /// Raised in OnApplicationQuit and read through IsShutdownInProgress.
        /// </summary>
        bool _shutdownInProgress;
        protected bool _useOldCoPAverage;
        /// <summary>
        /// Static wrapper over the instance flag. While no instance exists, reads give false and
        /// writes are dropped.
        /// </summary>
        public static bool UseOldCoPAverage
        {
            get => PersistentSingleton<StaticVR_Manager>.Instance?._useOldCoPAverage ?? false;
            set
            {
                if (PersistentSingleton<StaticVR_Manager>.Instance)
                {
                    PersistentSingleton<StaticVR_Manager>.Instance._useOldCoPAverage = value;
                }
            }
        }
        public static bool Verbose {
            get
            {
                if (PersistentSingleton<StaticVR_Manager>.Instance == null)
                    return false;
                return PersistentSingleton<StaticVR_Manager>.Instance.verbose;
            }
        }

        /// <summary>
        /// When usage is Needed and no device is set, the first list entry (the KFORCE plates
        /// device created in Awake) is used. Otherwise a NONE setting gives null, and any other
        /// setting picks the list entry at its integer value.
        /// </summary>
        public static ForcePlateDevice_Base CurrentForcePlateDevice
        {
            get
            {
                if (PersistentSingleton<StaticVR_Manager>.Instance == null)
                    return null;
                if (PersistentSingleton<StaticVR_Manager>.Instance.usage == Usage.Needed && DeviceSettings.GetForcePlateDevice() == ForcePlateDevice.NONE)
				    return PersistentSingleton<StaticVR_Manager>.Instance.forcePlateDevices[0];
                if (DeviceSettings.GetForcePlateDevice() == ForcePlateDevice.NONE)
                    return null;
                return PersistentSingleton<StaticVR_Manager>.Instance.forcePlateDevices[(int)DeviceSettings.GetForcePlateDevice()];
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // A duplicate instance stops here, so it never creates devices or hooks quit handling.
            if (DuplicatedSingleton)
                return;
            // This order fixes the indices: KFORCE plates is 0, MotionVR plates is 1 and AMTI is
            // 2.
            forcePlateDevices = new List<ForcePlateDevice_Base>()
            {
                Add<ForcePlateDevice_KFORCEPlates>(),
                Add<ForcePlateDevice_MotionVRPlates>(),
                Add<ForcePlateDevice_AMTI>()
            };
            flexibleModeSmoothnessDuration = Tools.Projects.GetProject()?.PackageData?.staticVR_flexibleModeSmoothness ?? 0.8f;
            sensitivity = Tools.Projects.GetProject()?.PackageData?.staticVR_sensitivity ?? 1;

            // Unity's wantsToQuit lets the device's handler return false to hold back quitting.
            // The handler is hooked before Initialize runs.
            if (CurrentForcePlateDevice != null)
                Application.wantsToQuit += CurrentForcePlateDevice.WantsToQuit;

            if (CurrentForcePlateDevice != null)
                CurrentForcePlateDevice.Initialize();
        }

        private void Update()
        {
        }

        static public State GetState()
        {
            return CurrentForcePlateDevice?.GetState() ?? State.Disabled;
        }

        /// <summary>
        /// Scaled by sensitivity. For example, a device CoP of (0.4, 0.1) with sensitivity 1.5
        /// returns (0.6, 0.15).
        /// </summary>
        static public Vector2 GetCoP()
        {
            return (CurrentForcePlateDevice?.GetCoP() ?? Vector2.zero) * PersistentSingleton<StaticVR_Manager>.Instance.sensitivity;
        }
        
        /// <summary>
        /// Unlike GetCoP, this value is not scaled by sensitivity.
        /// </summary>
        static public Vector2 GetRealCoP()
        {
            return CurrentForcePlateDevice?.GetRealCoP() ?? Vector2.zero;
        }
        
        static public float GetWeight()
        {
            return CurrentForcePlateDevice?.GetWeight() ?? 0.0f;
        }

        /// <summary>
        /// True for Running, Initialization, ConnectionLost, EmergencyStop and Closing. False for
        /// every other state, including Disabled when no device is selected.
        /// </summary>
        static public bool IsFound()
        {
            return IsReady() || GetState() == State.Initialization || GetState() == State.ConnectionLost || GetState() == State.EmergencyStop
                             || GetState() == State.Closing;
        }

        static public bool IsReady()
        {
            return GetState() == State.Running;
        }

        /// <summary>
        /// A weight below -10 or above 500 counts as inconsistent; the bounds themselves are
        /// accepted.
        /// </summary>
        static public bool InconsistantWeight()
        {
            return (GetWeight() < -10.0f || GetWeight() > 500.0f);
        }

        /// <summary>
        /// These four read ForcePlateDevice_KFORCEPlates.Current rather than the selected device.
        /// They return null when that device or the requested platform is missing.
        /// </summary>
        static public Vector2? GetRawCoP()
        {
            return (ForcePlateDevice_KFORCEPlates.Current?.GetRawCoP() ?? null);
        }

        static public Vector2? GetLeftCoP()
        {
            return (ForcePlateDevice_KFORCEPlates.Current?.GetLeftPlatformCoP() ?? null);
        }

        static public Vector2? GetRawLeftCoP()
        {
            return (ForcePlateDevice_KFORCEPlates.Current?.GetLeftPlatform()?.GetRawCoP() ?? null);
        }

        static public Vector2? GetRightCoP()
        {
            return (ForcePlateDevice_KFORCEPlates.Current?.GetRightPlatformCoP() ?? null);
        }

        static public Vector2? GetRawRightCoP()
        {
            return (ForcePlateDevice_KFORCEPlates.Current?.GetRightPlatform()?.GetRawCoP() ?? null);
        }

        /// <summary>
        /// These two return null unless the selected device is the KFORCE plates device.
        /// </summary>
        static public float? GetLeftWeight()
        {
            return (CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates)?.GetLeftPlatformWeight(PlatformWeightFlag.Total);
        }

        static public float? GetRightWeight()
        {
            return (CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates)?.GetRightPlatformWeight(PlatformWeightFlag.Total);
        }

        static internal void Activate()
        {
            SolviraPackageDebug.Log("Activation", "", Verbose, "StaticVR");
            if (CurrentForcePlateDevice != null)
                CurrentForcePlateDevice.Activate();
        }

        /// <summary>
        /// Re-activates only from Disconnected or Off; in any other state the call just logs.
        /// </summary>
        static internal void RestartResearch()
        {
            SolviraPackageDebug.Log("Restart research", "", Verbose, "StaticVR");
            if (GetState() == State.Disconnected || GetState() == State.Off)
            {
                Activate();
            }
        }

        static internal void Tare()
        {
            if (CurrentForcePlateDevice != null)
                CurrentForcePlateDevice.Tare();
        }

        static internal bool IsShutdownInProgress()
        {
            return PersistentSingleton<StaticVR_Manager>.Instance._shutdownInProgress;
        }

        /// <summary>
        /// Clamps each axis separately to -1..1, so (1.3, -0.2) becomes (1, -0.2).
        /// </summary>
        static internal Vector2 ClampCoP(Vector2 unclampedCoP)
        {
            return new Vector2(Mathf.Clamp(unclampedCoP.x, -1f, 1f), Mathf.Clamp(unclampedCoP.y, -1f, 1f));
        }

        /// <summary>
        /// RealCoP and RelativeCoP pass the conversion to the selected device and return zero when
        /// there is none.
        /// </summary>
        static internal Vector2 RealCoP(Vector2 relativeCoP)
        {
            return CurrentForcePlateDevice?.RealCoP(relativeCoP) ?? Vector2.zero;
        }

        static internal Vector2 RelativeCoP(Vector2 realCoP)
        {
            return CurrentForcePlateDevice?.RelativeCoP(realCoP) ?? Vector2.zero;
        }

        /// <summary>
        /// Both flexible-mode readings are scaled by sensitivity, the same way as GetCoP.
        /// </summary>
        static internal Vector2 GetFlexibleModeCoP()
        {
            return (CurrentForcePlateDevice?.GetFlexibleModeCoP() ?? Vector2.zero) * PersistentSingleton<StaticVR_Manager>.Instance.sensitivity;
        }

        static internal Vector2 GetOldFlexibleModeCoP()
        {
            return (CurrentForcePlateDevice?.GetOldFlexibleModeCoP() ?? Vector2.zero) * PersistentSingleton<StaticVR_Manager>.Instance.sensitivity;
        }

        /// <summary>
        /// Smoothness is stored on the instance. Atom_MotionVRSettings maps it onto its slider over
        /// the range 0.1..1.5.
        /// </summary>
        static internal float GetFlexibleModeSmoothness()
        {
            return PersistentSingleton<StaticVR_Manager>.Instance.flexibleModeSmoothnessDuration;
        }

        static internal void SetFlexibleModeSmoothness(float value)
        {
            PersistentSingleton<StaticVR_Manager>.Instance.flexibleModeSmoothnessDuration = value;
        }

        /// <summary>
        /// The flag is set before CloseDevice, so IsShutdownInProgress already reports true while
        /// the device is closing.
        /// </summary>
        private void OnApplicationQuit()
        {
            _shutdownInProgress = true;
            if (CurrentForcePlateDevice != null)
                CurrentForcePlateDevice.CloseDevice();
        }

        /// <summary>
        /// Creates a child GameObject named after the component type and returns the added
        /// component, so each device sits under this manager.
        /// </summary>
        private T Add<T>() where T : Component
        {
            var deviceObject = new GameObject(typeof(T).ToString());
            deviceObject.transform.SetParent(transform);
            return deviceObject.AddComponent<T>();
        }
    }
}
