/*
 * Base for analysis states; GetState casts the state ID to Analysis_Manager.State.
 */
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.Analysis
{
    public abstract class AnalysisState : StateMachine.State
    {
        public virtual Analysis_Manager.State GetState() { return (Analysis_Manager.State)GetStateID(); }
    }
}
