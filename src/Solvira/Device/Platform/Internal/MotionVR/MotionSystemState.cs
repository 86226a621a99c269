/*
 * Defines the motion-system states run by the device's state machine. This includes the search
 * state, which opens the connection and waits until the device reports ready.
 */
using Solvira.Utility;
using Debug = UnityEngine.Debug;

#pragma warning disable CS0659
namespace Solvira.Device.Platform.Internal.MotionVR
{
    public abstract class MotionSystemState : StateMachine.State
    {
        public virtual State GetState()
        {
            return (State)GetStateID();
        }
    }
    public class MotionSystemState_Research : MotionSystemState //Research connection
    {
        /// <summary>
        /// Seconds before giving up. A Stopwatch measures real time, regardless of frame rate.
        /// </summary>
        private float duration = 15f;
        private System.Diagnostics.Stopwatch timer;
        private float _timeBeforeTries;
        public override void Enter()
        {
            SolviraPackageDebug.Log("Enter State_Research", "", MotionVR_Manager.Verbose, "MotionSystem");
            timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            (MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionSystem).Open();
            _timeBeforeTries = 1f;
            base.Enter();
        }
        public override StateMachine.State Process()
        {
            // The timeout only applies when usage is Optionnal. In any other usage the search goes
            // on until the device is ready, and a timeout stops the machine with the NotFound ID.
            if (PersistentSingleton<MotionVR_Manager>.Instance.usage == Usage.Optionnal && timer.Elapsed.TotalSeconds > duration)
            {
                SolviraPackageDebug.LogWarning("Timeout", "Can't open the communication with ForceSeatPM.", MotionVR_Manager.Verbose, "MotionSystem");
                return new StateMachine.Stop((int)State.NotFound);
            }
            if ((MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionSystem).IsReady())
            {
                return new MotionSystemState_Running();
            }
            return base.Process();
        }
        public override void Exit()
        {
            SolviraPackageDebug.Log("Exit State_Research", "", MotionVR_Manager.Verbose, "MotionSystem");
            base.Exit();
        }
        public override int GetStateID()
        {
            return (int)State.Searching;
        }
    }
}
#pragma warning restore CS0659
