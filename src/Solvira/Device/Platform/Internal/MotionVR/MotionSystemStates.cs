/*
 * Defines the running, closing and emergency-stop states of the motion-system device's state
 * machine. Running marks the device as detected on entry. On each Process it moves to
 * EmergencyStop or Closure when the manager reports one, checking emergency stop first so it wins
 * when both hold. Closure closes the device as soon as it is entered and ends the machine on its
 * next Process, while EmergencyStop only delegates to the base state.
 */
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal.MotionVR;
using Solvira.Tools;

namespace Solvira.Device.Platform.Internal.MotionVR
{
    public class MotionSystemState_Running : MotionSystemState
    {
        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Running", verbose: MotionVR_Manager.Verbose, context: "MotionSystem");
            // Detection is reported before base.Enter runs, and again on each entry into Running.
            PatientManager.Settings.DeviceSettings.MotionSystemDetected();
            base.Enter();
        }

        public override Solvira.Utility.StateMachine.State Process()
        {
            if (MotionVR_Manager.IsEmergencyStop())
            {
                return new MotionSystemState_EmergencyStop();
            }
            if (MotionVR_Manager.IsShutdownInProgress())
            {
                return new MotionSystemState_Closure();
            }
            return base.Process();
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Running", verbose: MotionVR_Manager.Verbose, context: "MotionSystem");
            base.Exit();
        }

        public override int GetStateID()
        {
            return (int)State.Running;
        }
    }

    public class MotionSystemState_Closure : MotionSystemState
    {
        public override void Enter()
        {
            // Closing happens on entry, and the current device must be a
            // DynamicPlatformDevice_MotionSystem for the as cast to give an object to close.
            SolviraPackageDebug.Log("Enter State_Closure", verbose: MotionVR_Manager.Verbose, context: "MotionSystem");
            (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionSystem).Close();
            base.Enter();
        }

        public override Solvira.Utility.StateMachine.State Process()
        {
            // Closure lasts one tick: Close already ran in Enter, so the next Process ends the
            // machine as Disabled.
            return new Solvira.Utility.StateMachine.Quit((int)State.Disabled);
        }

        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Closure", verbose: MotionVR_Manager.Verbose, context: "MotionSystem");
            base.Exit();
        }

        public override int GetStateID()
        {
            return (int)State.Closing;
        }
    }

    public class MotionSystemState_EmergencyStop : MotionSystemState
    {
        public override Solvira.Utility.StateMachine.State Process()
        {
            return base.Process();
        }

        public override int GetStateID()
        {
            return (int)State.EmergencyStop;
        }
    }

}
