using UnityEngine;

namespace Solvira.Utility
{
    /// <summary>This class declare a finite-state machine with State states.</summary>
    public class StateMachine
    {
        /// <summary>
        /// A state returns itself from Process to stay active, another instance to switch to it, or
        /// null to stop the machine.
        /// </summary>
        public abstract class State
        {
            //  DATA

            /// <summary>All arguments of the constructor to define the state</summary>
            private object[] _args;

            public State(params object[] args)
            {
                _args = args;
            }

            /// <summary>Called by the parent FSM to start the state</summary>
            public virtual void Enter() { }

            /// <summary>Called by the parent FSM to process the state (called inside the Update function)</summary>
            public virtual State Process()
            {
                return this;
            }

            /// <summary>Called by the parent FSM to end the state</summary>
            public virtual void Exit() { }

            /// <summary>Called by the parent FSM to get the unique state id</summary>
            public virtual int GetStateID() => 0;

            /// <summary>This function is called by the FSM once the state has been replaced by the next one</summary>
            public virtual void OnNextStep() { }
        }

        /// <summary>Start the FSM with the given default state</summary>
        public StateMachine(State defaultState = null)
        {
            // Enter runs on the default state during construction, before the caller holds the
            // machine.
            SetState(defaultState);
        }

        /// <summary>Process the FSM (called by the Update function)</summary>
        public void Process()
        {
            if (_currentState != null)
            {
                State nextState = _currentState.Process();
                // Compares references, so returning a new instance of the same class still causes
                // an exit and a re-entry.
                if (nextState != _currentState)
                {
                    SetState(nextState);
                }
            }
        }

        private State _currentState;
        /// <summary>
        /// Kept so GetStateID still reports the last state after the machine has stopped with a
        /// null state.
        /// </summary>
        private int _lastID; // Last valid state ID

        /// <summary>Change the state if not already defined</summary>
        private void SetState(State targetState)
        {
            // The order is old Exit, new Enter, then the switch to the new current state, then
            // OnNextStep on the old state, so OnNextStep runs only after the new state is fully in
            // place.
            if (targetState != _currentState)
            {
                if (_currentState != null)
                {
                    _lastID = _currentState.GetStateID();
                    _currentState.Exit();
                }

                if (targetState != null)
                {
                    targetState.Enter();
                    _lastID = targetState.GetStateID();
                }

                State prevState = _currentState;
                _currentState = targetState;

                if (prevState != null)
                {
                    prevState.OnNextStep();
                }
            }
        }

        /// <summary>Set the next state if not already defined</summary>
        public void ForceState(State targetState = null)
        {
            SetState(targetState);
        }

        /// <summary>Is the FSM running a state ?</summary>
        public bool IsRunning()
        {
            return _currentState != null;
        }

        /// <summary>Current unique state id</summary>
        public int GetStateID()
        {
            if (_currentState != null)
            {
                return _currentState.GetStateID();
            }

            // Once stopped, reports the ID of the last state entered or left.
            return _lastID;
        }

        /// <summary>State that don't change anymore</summary>
        public class Stop : State
        {
            protected int ID;

            public Stop(int ID) : base()
            {
                this.ID = ID;
            }

            /// <summary>
            /// Returning null makes the machine leave this state, so its Exit and OnNextStep run on
            /// the next Process call.
            /// </summary>
            public override State Process()
            {
                return null;
            }

            public override int GetStateID()
            {
                return ID;
            }
        }

        /// <summary>State that close the application with Application.Quit()</summary>
        public class Quit : Stop
        {
            public Quit(int ID) : base(ID) { }

            /// <summary>
            /// Quits only after the machine has moved past this state, which happens on the Process
            /// call that follows its entry.
            /// </summary>
            public override void OnNextStep()
            {
                Debug.Log("APPLICATION.QUIT");
                Application.Quit();
            }
        }
    }
}
