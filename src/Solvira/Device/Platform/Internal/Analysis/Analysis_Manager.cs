/*
 * Singleton that drives the analysis workflow through a state machine: Awake starts it in the
 * waiting state, Update advances it each frame, and the static API forces it into recording or
 * computing. A fresh AnalysisRecord is created for each recording, and results are read back from
 * it. The manager also hooks Unity's quit request so the application cannot close while recording,
 * computing or an export is in progress.
 */
using UnityEngine;
using Solvira.Math;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.Analysis
{
    public class Analysis_Manager : Singleton<Analysis_Manager>
    {
        public delegate void ComputedResultCallback(AnalysisResult computedResult);

        private AnalysisRecord _analysisRecord = null;

        /// <summary>
        /// These values must match the state machine's state IDs, since GetState casts the ID
        /// directly.
        /// </summary>
        public enum State
        {
            Waiting = 0,
            Recording = 1,
            Computing = 2,
            Error = 3,
        }

        private StateMachine _stateMachine = null;
        private bool _shutdownInProgress = false;
        private bool _isExportationInProgress = false;

        public ComputedResultCallback computedResultCallback;

        /// <summary>
        /// Falls back to false when the project or its package data is missing.
        /// </summary>
        public bool verbose => Tools.Projects.GetProject()?.PackageData?.platforms_analysisVerbose ?? false;

        internal void StartExportation()
        {
            _isExportationInProgress = true;
        }
        internal void StopExportation()
        {
            _isExportationInProgress = false;
        }
        public static bool Verbose { get { return Instance == null ? false : Instance.verbose; } }





        protected override void Awake()
        {
            base.Awake();
            // Returning false from this event cancels quitting; the handler is removed again in
            // OnDestroy.
            Application.wantsToQuit += WantsToQuit;
            _stateMachine = new StateMachine(new AnalysisState_Waiting());
        }

        /// <summary>
        /// Process runs only while the machine is running.
        /// </summary>
        private void Update()
        {
            if (_stateMachine?.IsRunning() == true)
            {
                _stateMachine.Process();
            }
        }

        //###################################################    PUBLIC API    ###################################################
        public static void StartRecording()
        {
            // Starting again discards any previous record and result, whatever the current state.
            if (Instance != null)
            {
                SolviraPackageDebug.Log("Start recording", "", Verbose, "Analysis");
                Instance._analysisRecord = new AnalysisRecord();
                Instance._stateMachine.ForceState(new AnalysisState_Recording());
            }
            else
            {
                SolviraPackageDebug.LogError("Can't start recording", "Can't find an instance of Analysis_Manager", "Analysis");
            }
        }

        public static void StopRecording()
        {
            // Only a running recording moves on to computing; in any other state the call does
            // nothing.
            if (GetState() == State.Recording)
            {
                SolviraPackageDebug.Log("Stop recording", "Prepare for exportation", Verbose, "Analysis");
                Instance._stateMachine.ForceState(new AnalysisState_Computing());
            }
        }

        public static State GetState()
        {
            // Error also stands for a missing instance or a stopped state machine.
            if (Instance?._stateMachine?.IsRunning() != true) { return State.Error; }
            return (State)Instance._stateMachine.GetStateID();

        }

        public static bool IsShutdownInProgress() { return Instance._shutdownInProgress; }

        public static AnalysisResult GetResult()
        {
            return Instance?._analysisRecord?.GetResult();
        }

        public static bool IsComputationComplete()
        {
            // True once the current record reports a result.
            return GetResult() != null;
        }

        internal void NewRecord() { _analysisRecord = new AnalysisRecord(); }

        internal AnalysisRecord GetRecord() { return _analysisRecord; }


        //################################################    STOP & CLOSE    ################################################

        public bool WantsToQuit()
        {
            return QuitAllowed(false);
        }

        public virtual void ForcedClosure()
        { }

        /// <summary>
        /// silentMode only suppresses the log lines; the checks stay the same. Exports are marked
        /// by StartExportation and StopExportation.
        /// </summary>
        public virtual bool QuitAllowed(bool silentMode = false)
        {
            if (GetState() == State.Recording) { if (!silentMode) { SolviraPackageDebug.Log("[Analysis] Blocked closure", "Recording in progress...", Verbose, "Analysis"); } return false; }
            if (GetState() == State.Computing) { if (!silentMode) { SolviraPackageDebug.Log("[Analysis] Blocked closure", "Computing in progress...", Verbose, "Analysis"); } return false; }
            if (_isExportationInProgress) { if (!silentMode) { SolviraPackageDebug.Log("[Analysis] Blocked closure", "Exportation in progress...", Verbose, "Analysis"); } return false; }
            if (!silentMode) { SolviraPackageDebug.Log("[Analysis] Authorized closure", "No action pending", Verbose, "Analysis"); }

            return true;
        }

        public void OnApplicationQuit()
        {
            _shutdownInProgress = true;
        }

        protected override void OnDestroy()
        {
            Application.wantsToQuit -= WantsToQuit;
        }
    }
}
