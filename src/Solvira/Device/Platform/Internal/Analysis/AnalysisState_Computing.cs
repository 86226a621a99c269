/*
 * Runs the current record's Compute on a worker thread started through a ThreadController placed
 * under the manager's transform, and switches to the waiting state once that thread has finished.
 * Enter clears the shared completion flag before starting the thread, and the state machine then
 * polls Process, which returns a new AnalysisState_Waiting when the flag is set. Exit stops a
 * thread that is still running and logs the record's result. When a result exists and a callback
 * is registered, Exit passes that result to the manager's callback only if the record holds at
 * least 64 elements; otherwise it logs a warning.
 */
using UnityEngine;
using Solvira.Utility;
namespace Solvira.Device.Platform.Internal.Analysis
{
    using State = Solvira.Utility.StateMachine.State;

    public class AnalysisState_Computing : AnalysisState
    {
        public override void Enter()
        {
            base.Enter();
            SolviraPackageDebug.Log("[Analysis] Enter State_Computing", (Singleton<Analysis_Manager>.Instance?.GetRecord()?.Count ?? 0) + " elements", Analysis_Manager.Verbose, "Analysis");

            _computationEnded = false;
            _threadController = ThreadController.Instantiate(Singleton<Analysis_Manager>.Instance?.transform, "Analysis_ThreadController");
            _threadController.StartThread(Thread);
        }
        public override State Process()
        {
            if (_computationEnded)
                return new AnalysisState_Waiting();

            return base.Process();
        }
        public override void Exit()
        {
            SolviraPackageDebug.Log("[Analysis] Exit State_Computing", "", Analysis_Manager.Verbose, "Analysis");

            // If the state is left before the worker has set the completion flag, the thread is
            // stopped here. The result logged and exported below is then whatever the record holds
            // at that moment.
            if (_threadController != null && _threadController.IsRunning())
                _threadController.StopThread();

            SolviraPackageDebug.Log("[Analysis] Computation done",
                Singleton<Analysis_Manager>.Instance?.GetRecord()?.GetResult()?.ToString() ?? "Error : result is null",
                true,
                "Analysis");

            if ((Singleton<Analysis_Manager>.Instance?.GetRecord()?.GetResult()) != null)
            {
                if (Singleton<Analysis_Manager>.Instance?.computedResultCallback != null)
                {
                    if ((Singleton<Analysis_Manager>.Instance?.GetRecord()?.Count ?? 0) < 64)
                        SolviraPackageDebug.LogWarning("[Analysis] Exportation skipped", "Invalid Data", true, "Analysis");
                    else
                        Singleton<Analysis_Manager>.Instance.computedResultCallback(Singleton<Analysis_Manager>.Instance?.GetRecord()?.GetResult());
                }
            }
            base.Exit();
        }
        public override int GetStateID()
        {
            return (int)Analysis_Manager.State.Computing;
        }

        #region internal
        private ThreadController _threadController = null;
        /// <summary>
        /// The worker thread writes this flag and Process reads it from the state machine's side.
        /// Because it is volatile, the worker's final write is seen by those polling reads.
        /// </summary>
        private volatile bool _computationEnded = false;
        private void Thread()
        {
            _computationEnded = false;

            Singleton<Analysis_Manager>.Instance?.GetRecord()?.Compute();

            _computationEnded = true;
        }
        #endregion
    }
}
