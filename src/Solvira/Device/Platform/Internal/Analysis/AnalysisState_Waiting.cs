/*
 * Idle state of the analysis state machine: it records nothing, starts no work, leaves Process to
 * the base class and reports the Waiting ID.
 */
namespace Solvira.Device.Platform.Internal.Analysis
{
    using State = Solvira.Utility.StateMachine.State;

    public class AnalysisState_Waiting : AnalysisState
    {
        public override State Process()
        {
            return base.Process();
        }
        public override int GetStateID()
        {
            return (int)Analysis_Manager.State.Waiting;
        }
    }

}
