/*
 * Shuts the plates down in two steps. Enter asks each present plate to stop its data flow and
 * starts a timer. Process waits until more than duration seconds have passed, then returns Quit
 * with the Disabled ID. Exit then closes both plates.
 */
using System.Diagnostics;
using Solvira.Utility;
using static Solvira.Utility.StateMachine;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class StaticVRState_Closure : StaticVRState
    {
        private Stopwatch timer;
        /// <summary>
        /// In seconds, compared with the stopwatch's elapsed seconds.
        /// </summary>
        private float duration = 0.1f;

        override public void Enter()
        {
            SolviraPackageDebug.Log(@"Enter State_Closure", @"", StaticVR_Manager.Verbose, @"StaticVR");

            (StaticVR_Manager.CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates)?.GetLeftPlatform()?.StopDataFlow();
            (StaticVR_Manager.CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates)?.GetRightPlatform()?.StopDataFlow();

            timer = new Stopwatch();
            timer.Start();
            base.Enter();
        }

        override public Utility.StateMachine.State Process()
        {
            if (timer.Elapsed.TotalSeconds > duration)
            {
                return new Quit((int)State.Disabled);
            }

            return base.Process();
        }

        override public void Exit()
        {
            SolviraPackageDebug.Log(@"Exit State_Closure", @"", StaticVR_Manager.Verbose, @"StaticVR");
            (StaticVR_Manager.CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates).CloseLeftPlatform();
            (StaticVR_Manager.CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates).CloseRightPlatform();
            base.Exit();
        }

        override public int GetStateID()
        {
            return (int)State.Closing;
        }
    }
}
