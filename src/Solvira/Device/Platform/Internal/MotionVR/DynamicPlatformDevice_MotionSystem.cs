/*
 * Drives a motion seat through a native motion interface object. Initialize loads amplitudes and
 * factors from project settings and prepares a logical top-table position struct; Activate starts
 * a search state machine, and Update advances it every frame. The search state calls Open, which
 * begins motion control only when a process with the expected name is running, and IsReady then
 * lets the machine move on. Outgoing modifiers are mapped from -1..1 to signed 16-bit logical
 * units, and each successful send is reported back to the manager. QuitAllowed decides whether the
 * application may close.
 */
using Solvira.Utility;
using UnityEngine;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;
using System.Diagnostics;
using Solvira.Tools;

namespace Solvira.Device.Platform.Internal.MotionVR
{
    public class DynamicPlatformDevice_MotionSystem : DynamicPlatformDevice_Base
    {
        protected MotionSystems.ForceSeatMI m_fsmi;
        protected bool _isMotionControlStarted = false;

        protected MotionSystems.FSMI_TopTablePositionLogical m_platformPosition;

        /// <summary>
        /// Symmetric bounds of a signed 16-bit value without -32768, so 0 stays the centre of the
        /// range.
        /// </summary>
        private const int PLATFORM_POSITION_LOGIC_MIN = -((1 << 16) / 2 - 1); // -32767
        private const int PLATFORM_POSITION_LOGIC_MAX = (1 << 16) / 2 - 1; //  32767

        /// <summary>
        /// ForcedClosure and QuitAllowed stop it when it is running.
        /// </summary>
        protected ThreadController _threadController = null;

        #region Static methods
        /// <summary>
        /// Null when the manager's current device is of another type, since the cast uses as.
        /// </summary>
        public static DynamicPlatformDevice_MotionSystem Current => MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionSystem;
        #endregion

        #region Override region
        public override void Initialize()
        {
            base.Initialize();

            // Each setting falls back to the base class default when the project, its package data
            // or the settings object is missing.
            MaxPitchAmplitude = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.maxPitchAmplitude ?? 24f;
            MaxRollAmplitude = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.maxRollAmplitude ?? 24f;
            MaxHeaveAmplitude = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.maxHeaveAmplitude ?? 0.15f;
            FactorGlobal = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.factorGlobal ?? 0.25f;
            FactorFront = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.factorFront ?? 0.25f;
            FactorRear = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.factorRear ?? 0.25f;
            FactorLeft = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.factorLeft ?? 0.25f;
            FactorRight = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.factorRight ?? 0.25f;
            FactorTop = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.factorTop ?? 0.25f;
            FactorBottom = Solvira.Tools.Projects.GetProject()?.PackageData?.motionVR_motionSystemSettings?.factorBottom ?? 0.25f;

            // Initialize pointers to ForceSeatMI functions.
            m_fsmi = new MotionSystems.ForceSeatMI();
            // The position struct is only prepared when the native library loaded. structSize
            // carries the unmanaged size from Marshal.SizeOf, truncated to a byte.
            if (m_fsmi.IsLoaded())
            {
                m_platformPosition = new MotionSystems.FSMI_TopTablePositionLogical();
                m_platformPosition.mask = 0;
                m_platformPosition.structSize = (byte)Marshal.SizeOf(m_platformPosition);
                m_platformPosition.state = 0;
                m_platformPosition.mask = 6;
            }

            _threadController = null;
        }

        public override void Update()
        {
            base.Update();

            // Nothing is processed when the manager's usage is None or before a state machine
            // exists, so the device stays idle until configured and activated.
            if (PersistentSingleton<MotionVR_Manager>.Instance.usage == Usage.None || _stateMachine == null)
                return;
            _stateMachine.Process();
        }

        public override void Activate()
        {
            SolviraPackageDebug.Log("Activate device", "Motion system", MotionVR_Manager.Verbose, "MotionSystem");
            // A new search state machine is only built when none exists or when it is not
            // running, so calling Activate while it runs keeps the current state.
            if (_stateMachine == null || !_stateMachine.IsRunning())
                _stateMachine = new StateMachine(new MotionSystemState_Research());
        }

        public override State GetState()
        {
            return base.GetState();
        }
        #endregion Override region

        #region Communication
        internal void Open()
        {
            // When the process is absent nothing is attempted, and the previous
            // _isMotionControlStarted value is kept.
            if (IsForceSeatPMStarted() && m_fsmi.IsLoaded())
            {
                _isMotionControlStarted = m_fsmi.BeginMotionControl();
                if (MotionVR_Manager.Verbose)
                    if (_isMotionControlStarted)
                        SolviraPackageDebug.Log("System connected!", "", "MotionSystem");
                    else
                        SolviraPackageDebug.LogError("Can't connect the system!", "", "MotionSystem");
            }
        }

        internal void Close()
        {
            // Ends motion control before disposing. Does nothing if the interface was never
            // created or its library did not load.
            if (m_fsmi != null && m_fsmi.IsLoaded())
            {
                m_fsmi.EndMotionControl();
                m_fsmi.Dispose();
            }
        }
        #endregion Communication

        #region Functions
        /// <summary>
        /// All three must hold: the external process runs, the library is loaded and
        /// BeginMotionControl succeeded.
        /// </summary>
        internal bool IsReady() => IsForceSeatPMStarted() && m_fsmi.IsLoaded() && _isMotionControlStarted;

        internal bool IsForceSeatPMStarted() => ProcessExists("ForceSeatPM");

        /// <summary>
        /// Looks up local processes by name without extension; any match counts.
        /// </summary>
        internal bool ProcessExists(string processName) => Process.GetProcessesByName(processName).Length > 0;
        #endregion Functions

        internal void SendCurrentDataToMotionSystem()
        {
            SendDataToMotionSystem(MotionVR_Manager.GetLogicalModifierToSend());
        }
        #region Factor management

        /// <summary>
        /// Maps -1..1 linearly onto min..max. With ±32767, a modifier of -1 gives -32767, 0 gives 0
        /// and 1 gives 32767.
        /// </summary>
        internal float ApplyMotionSystemFactors(float modifier, float min, float max)
        {
            return (modifier + 1) / 2 * (max - min) + min;
        }
        #endregion Factor management
        internal override void Send(LogicalModifiers logicalModifiers)
        {
            SendDataToMotionSystem(logicalModifiers);
        }
        internal void SendDataToMotionSystem(LogicalModifiers logicalModifiers)
        {
            // Each axis is mapped and rounded to whole logical units. The mask and state set in
            // Initialize are sent unchanged.
            m_platformPosition.pitch = (short)Mathf.RoundToInt(ApplyMotionSystemFactors(logicalModifiers.Pitch, PLATFORM_POSITION_LOGIC_MIN, PLATFORM_POSITION_LOGIC_MAX));
            m_platformPosition.roll = (short)Mathf.RoundToInt(ApplyMotionSystemFactors(logicalModifiers.Roll, PLATFORM_POSITION_LOGIC_MIN, PLATFORM_POSITION_LOGIC_MAX));
            m_platformPosition.heave = (short)Mathf.RoundToInt(ApplyMotionSystemFactors(logicalModifiers.Heave, PLATFORM_POSITION_LOGIC_MIN, PLATFORM_POSITION_LOGIC_MAX));
            // The manager only records the modifiers as sent when the native call reports success.
            // Otherwise an error is logged and the last recorded pose stays.
            if (m_fsmi.IsLoaded() && m_fsmi.SendTopTablePosLog(ref m_platformPosition))
                MotionVR_Manager.SetSentLogicalModifiers(logicalModifiers);
            else
                Debug.LogError("Can't send modifiers!");
        }

        /// <summary>
        /// Closes the manager's current device rather than this instance, then stops the worker
        /// thread if one runs.
        /// </summary>
        public override void ForcedClosure()
        {
            (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionSystem).Close();
            if (_threadController != null && _threadController.IsRunning())
                _threadController.StopThread();
        }
        /// <summary>
        /// Checks run in a fixed order. An emergency stop always allows closing after a forced
        /// closure. Otherwise a device the manager still reports as found blocks closing, logged as
        /// homing needed. In every other case any running thread is stopped and closing is allowed.
        /// silentMode only suppresses the log lines.
        /// </summary>
        public override bool QuitAllowed(bool silentMode = false)
        {
            if (MotionVR_Manager.IsEmergencyStop())
            {
                if (!silentMode)
                    SolviraPackageDebug.Log("Authorized closure", "Emergency stop", MotionVR_Manager.Verbose, "MotionSystem");
                ForcedClosure();
                return true;
            }
            if (_stateMachine != null && MotionVR_Manager.IsFound())
            {
                if (!silentMode)
                    SolviraPackageDebug.Log("Blocked closure", "Homing needed", MotionVR_Manager.Verbose, "MotionSystem");
                return false;
            }
            if (_threadController != null && _threadController.IsRunning())
            {
                _threadController.StopThread();
            }
            if (!silentMode)
                SolviraPackageDebug.Log("Authorized closure", "Homing ended", MotionVR_Manager.Verbose, "MotionSystem");
            return true;
        }
    }
}
