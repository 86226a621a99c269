/*
 * Searches the serial ports for the left and right plates. Enter closes leftover probes and starts
 * the timeout timer. Each Process tick checks, in order, for shutdown, the optional-use timeout,
 * and both plates having open ports. If none applies and at least two candidate ports exist, it
 * starts a probe on each port without one. Found-callbacks install the port as a plate on the
 * current device, which the next tick sees before moving to Running. Probes on failing ports are
 * closed.
 */
using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Linq;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class StaticVRState_Research : StaticVRState
    {
        /// <summary>
        /// Ports whose name ends with any entry are dropped by GetPossiblePortNames.
        /// </summary>
        private string[] blackList = { @"COM8", @"COM9", };
        /// <summary>
        /// Timeout in seconds, only applied when usage is Optionnal; Enter resets it, so a subclass
        /// must set its own value after base.Enter.
        /// </summary>
        protected float duration = 15f;

        protected Stopwatch timer;

        override public void Enter()
        {
            SolviraPackageDebug.Log(@"Enter State_Research", @"", StaticVR_Manager.Verbose, @"StaticVR");
            KFORCEResearch.CloseAll();
            duration = 15f;
            timer = new Stopwatch();
            timer.Start();
            base.Enter();

            string[] availablePortNames = GetPossiblePortNames(blackList);
            if (availablePortNames.Length < 2)
            {
                SolviraPackageDebug.LogWarning("Can't find enought device connected to the computer (" + availablePortNames.Length + @"/2)", @"Waiting for connection...", StaticVR_Manager.Verbose, @"StaticVR");
            }
        }

        /// <summary>
        /// Probes run per tick, so ports that appear later are picked up, while ports that already
        /// have a probe are skipped.
        /// </summary>
        override public Utility.StateMachine.State Process()
        {
            if (StaticVR_Manager.IsShutdownInProgress())
            {
                return new StaticVRState_Closure();
            }

            if (PersistentSingleton<StaticVR_Manager>.Instance.usage == Usage.Optionnal
                && timer.Elapsed.TotalSeconds > duration)
            {
                SolviraPackageDebug.LogWarning(@"Timeout", @"Can't find the platforms.", StaticVR_Manager.Verbose, @"StaticVR");
                return new Utility.StateMachine.Stop((int)State.NotFound);
            }

            if (StaticVR_Manager.CurrentForcePlateDevice is ForcePlateDevice_KFORCEPlates forcePlateDevice_KFORCEPlates
                && forcePlateDevice_KFORCEPlates.GetLeftPlatform()?.GetSerialPort()?.IsOpen == true
                && forcePlateDevice_KFORCEPlates.GetRightPlatform()?.GetSerialPort()?.IsOpen == true)
            {
                return new StaticVRState_Running();
            }

            string[] availablePortNames = GetPossiblePortNames(blackList);
            if (availablePortNames.Length < 2)
            {
                return base.Process();
            }

            string[] searchablePortNames = availablePortNames.ToList().FindAll(x => !KFORCEResearch.OpenedOnPort(x)).ToArray();
            SolviraPackageDebug.Log("Searching for platforms on COM ports", "Start thread on ports : " + string.Join(", ", searchablePortNames) + "\n"
                + "Skip searching on already opened ports : " + string.Join(", ", availablePortNames.ToList().FindAll(x => KFORCEResearch.OpenedOnPort(x))), StaticVR_Manager.Verbose, @"StaticVR");
            foreach (string portName in searchablePortNames)
            {
                // Checked again just before starting, so a port is never probed twice.
                if (!KFORCEResearch.OpenedOnPort(portName))
                {
                    SolviraPackageDebug.Log(@"Search on port " + portName, @"", StaticVR_Manager.Verbose, @"StaticVR");
                    new KFORCEResearch(portName, InvalidPortCallback, LeftPlatformFoundCallback, RightPlatformFoundCallback).Start();
                }
            }

            return base.Process();
        }

        /// <summary>
        /// Suffix match, so "COM18" is also dropped because it ends with "COM8"; duplicates are
        /// then removed.
        /// </summary>
        private string[] GetPossiblePortNames(string[] blackList)
        {
            System.Collections.Generic.List<string> portNames = SerialPort.GetPortNames().ToList();
            for (int i = portNames.Count - 1; i >= 0; --i)
            {
                if (blackList.ToList().Find(blackListedPortName => portNames[i].EndsWith(blackListedPortName)) != null)
                {
                    portNames.RemoveAt(i);
                }
            }
            return portNames.Distinct().ToArray();
        }

        override public void Exit()
        {
            SolviraPackageDebug.Log(@"Exit State_Research", @"", StaticVR_Manager.Verbose, @"StaticVR");
            KFORCEResearch.CloseAll();
            base.Exit();
        }

        override public int GetStateID()
        {
            return (int)State.Searching;
        }

        /// <summary>
        /// A port that fails the probe has its probe closed, freeing the port.
        /// </summary>
        private void InvalidPortCallback(KFORCEResearch research, Exception e)
        {
            research.Close();
        }

        private void LeftPlatformFoundCallback(KFORCEResearch research)
        {
            SolviraPackageDebug.Log(@"Left platform detected", @"Found on port " + research.GetPortName(), @"StaticVR");
            // Current is the device as the KFORCE type, and the probe's open port becomes the left
            // plate.
            ForcePlateDevice_KFORCEPlates.Current.InitializeLeftPlatform(research.GetSerialPort());
        }

        private void RightPlatformFoundCallback(KFORCEResearch research)
        {
            SolviraPackageDebug.Log(@"Right platform detected", @"Found on port " + research.GetPortName(), @"StaticVR");
            ForcePlateDevice_KFORCEPlates.Current.InitializeRightPlatform(research.GetSerialPort());
        }
    }
}
