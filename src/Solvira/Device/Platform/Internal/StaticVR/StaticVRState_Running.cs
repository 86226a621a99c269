/*
 * Keeps the plates' data flowing while connected. Enter reports the device as detected and clears
 * the error flag. Each Process tick moves to Closure during shutdown. Otherwise it checks data
 * flow and recomputes the CoPs. Stopped flow or any exception moves to ConnectionLost, which
 * searches again with a longer timeout.
 */
using System;
using UnityEngine;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class StaticVRState_Running : StaticVRState
    {
        private bool detectedError;

        override public void Enter()
        {
            SolviraPackageDebug.Log(@"Enter State_Running", @"", StaticVR_Manager.Verbose, @"StaticVR");
            Solvira.PatientManager.Settings.DeviceSettings.StaticVRDetected();
            detectedError = false;

            base.Enter();
        }

        override public Utility.StateMachine.State Process()
        {
            if (StaticVR_Manager.IsShutdownInProgress())
            {
                return new StaticVRState_Closure();
            }

            if (detectedError)
            {
                SolviraPackageDebug.LogError(@"Connection Lost", "Error detected on enter state", @"StaticVR");
                return new StaticVRState_ConnectionLost();
            }


            // Any exception from either call ends in ConnectionLost, including when the current
            // device is not the KFORCE type and the cast yields null.
            try
            {
                if ((StaticVR_Manager.CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates).IsDataFlow() == false)
                {
                    SolviraPackageDebug.LogError(@"Connection Lost", "Data flow was stopped", @"StaticVR");
                    return new StaticVRState_ConnectionLost();
                }

                (StaticVR_Manager.CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates).GetCoPFromKFORCEPlates();
            }
            catch (Exception e)
            {
                SolviraPackageDebug.LogException("Exception catched during communication process", e, @"StaticVR");
                return new StaticVRState_ConnectionLost();
            }

            return base.Process();
        }

        override public void Exit()
        {
            SolviraPackageDebug.Log(@"Exit State_Running", @"", StaticVR_Manager.Verbose, @"StaticVR");
            base.Exit();
        }

        override public int GetStateID()
        {
            return (int)State.Running;
        }
    }
}
