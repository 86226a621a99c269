/*
 * Samples one frame of platform and headset data into the manager's current record each time the
 * state machine processes this state. Enter starts a fresh record before calling base.Enter.
 * Process then stores the ready flags and readings of the StaticVR, MotionVR and MotionVR+
 * managers, together with the main camera's local pose. The state moves to computing once the
 * record reaches 300 seconds or a shutdown is in progress. It falls back to waiting if no manager
 * or record is found.
 */
using UnityEngine;
namespace Solvira.Device.Platform.Internal.Analysis
{
    using State = Solvira.Utility.StateMachine.State;

    public class AnalysisState_Recording : AnalysisState
    {
        public override void Enter()
        {
            SolviraPackageDebug.Log("[Analysis] Enter State_Recording", "", Analysis_Manager.Verbose, "Analysis");

            if (Singleton<Analysis_Manager>.Instance)
                Singleton<Analysis_Manager>.Instance.NewRecord();

            base.Enter();
        }
        public override State Process()
        {
            // Shutdown is checked before anything is recorded, so the data gathered so far still
            // goes through the computing state instead of being dropped.
            if (Analysis_Manager.IsShutdownInProgress())
                return new AnalysisState_Computing();

            if (Singleton<Analysis_Manager>.Instance?.GetRecord() == null)
            {
                SolviraPackageDebug.LogError("[Analysis] Unexpected error detected", "Can't find an instance of analysis process or of the recording structure", "Analysis");
                return new AnalysisState_Waiting();
            }

            Singleton<Analysis_Manager>.Instance.GetRecord().Record(
                StaticVR_Manager.IsReady(),
                StaticVR_Manager.GetCoP(),
                StaticVR_Manager.GetRealCoP(),
                MotionVR_Manager.IsReady(),
                MotionVR_Manager.GetSentModifiers(),
                MotionVRPlus_Manager.IsReady(),
                MotionVRPlus_Manager.GetSentData().Surge,
                Camera.main.transform.localPosition,
                Camera.main.transform.localRotation);

            if (Singleton<Analysis_Manager>.Instance.GetRecord().TotalSeconds >= 300)
                return new AnalysisState_Computing();

            return base.Process();
        }
        public override void Exit()
        {
            SolviraPackageDebug.Log("[Analysis] Exit State_Recording", "", Analysis_Manager.Verbose, "Analysis");

            base.Exit();
        }
        public override int GetStateID()
        {
            return (int)Analysis_Manager.State.Recording;
        }
    }

}
