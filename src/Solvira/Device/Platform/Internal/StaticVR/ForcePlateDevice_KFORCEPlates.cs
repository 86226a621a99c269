/*
 * Drives the two-plate STATIC_VR device through its state machine, which Update advances each
 * frame. Search-state callbacks install each plate through InitializeLeftPlatform or
 * InitializeRightPlatform, closing any plate already held. While running, GetCoPFromKFORCEPlates
 * is called each tick and refreshes four CoP fields from the plates: raw, smoothed, flexible and
 * old flexible. The public getters read those fields, and most scale them by the per-axis
 * coefficient. GetLeftPlatform and GetRightPlatform close and drop a plate that reports itself
 * inactive, so any caller going through them can change the plate fields. ForcedClosure and
 * QuitAllowed release the serial ports held by plates and search probes.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Solvira.Math.SpecialStructures;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    /// <summary>
    /// STATIC_VR device
    /// </summary>
    public class ForcePlateDevice_KFORCEPlates : ForcePlateDevice_Base
    {

        public const string KFORCEPlateL = @"KFORCEPlateL";
        public const string KFORCEPlateR = @"KFORCEPlateR";

        protected KFORCEPlate _leftPlatform;
        protected KFORCEPlate _rightPlatform;

        /// <summary>
        /// Per-axis multiplier used by GetCoP, GetFlexibleModeCoP and GetOldFlexibleModeCoP;
        /// GetRealCoP and GetRawCoP return values without it.
        /// </summary>
        internal UnityEngine.Vector2 coefficient = UnityEngine.Vector2.one;

        /// <summary>
        /// Combined CoP from the plates' latest raw readings, after the sensitivity factors; only
        /// GetCoPFromKFORCEPlates writes it.
        /// </summary>
        protected UnityEngine.Vector2 _rawCoP;

        /// <summary>
        /// Combined CoP from the plates' time-based CoP and weight readings; the source for GetCoP,
        /// GetRealCoP and both flexible modes.
        /// </summary>
        protected UnityEngine.Vector2 _smoothedCoP;

        protected UnityEngine.Vector2 _flexibleModeCoP;
        protected UnityEngine.Vector2 _oldFlexibleModeCoP;

        /// <summary>
        /// Created on the first GetCoPFromKFORCEPlates call and fed one smoothed CoP per call.
        /// </summary>
        protected TimeScaledAverage<UnityEngine.Vector2> _flexibleModeCoPAverage;

        /// <summary>
        /// Null when the manager's current device is not of this type, because of the as cast.
        /// </summary>
        public static ForcePlateDevice_KFORCEPlates Current
        {
            get
            {
                return StaticVR_Manager.CurrentForcePlateDevice as ForcePlateDevice_KFORCEPlates;
            }
        }

        /// <summary>
        /// base.Initialize must run first because it creates _platformModelSettings. Each setting
        /// falls back to its default when any link of the project chain is null. Clearing the
        /// plates means GetLeftPlatform and GetRightPlatform return null until a search callback
        /// installs new ones.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _platformModelSettings.platformSize = Solvira.Tools.Projects.GetProject()?.PackageData?.staticVR_staticVRSettings?.platformSize ?? new UnityEngine.Vector2(215, 360);
            _platformModelSettings.platformSpace = Solvira.Tools.Projects.GetProject()?.PackageData?.staticVR_staticVRSettings?.platformSpace ?? new UnityEngine.Vector2(277, 0);
            coefficient = Solvira.Tools.Projects.GetProject()?.PackageData?.staticVR_staticVRSettings?.coefficent ?? new UnityEngine.Vector2(1.340599f, 1.512605f);
            _leftPlatform = null;
            _rightPlatform = null;
        }

        /// <summary>
        /// Does nothing while usage is Disabled or before a state machine exists; otherwise Process
        /// lets the current state run and possibly switch.
        /// </summary>
        public override void Update()
        {
            if (PersistentSingleton<StaticVR_Manager>.Instance.usage == Usage.Disabled
                || _stateMachine == null) return;
            _stateMachine.Process();
        }

        /// <summary>
        /// Starts a fresh machine in the search state when none exists or the manager reports the
        /// platforms not found; otherwise the running machine is kept.
        /// </summary>
        public override void Activate()
        {
            SolviraPackageDebug.Log("Activate device", @"KFORCE Plates", StaticVR_Manager.Verbose, @"StaticVR");
            if (_stateMachine == null || !StaticVR_Manager.IsFound())
            {
                _stateMachine = new Utility.StateMachine(new StaticVRState_Research());
            }
        }

        /// <summary>
        /// Each plate present is tared on its own and a missing one is skipped; the getters first
        /// close a plate that has gone inactive.
        /// </summary>
        public override void Tare()
        {
            KFORCEPlate l = GetLeftPlatform();
            if (l != null)
            {
                l.Tare();
            }
            KFORCEPlate r = GetRightPlatform();
            if (r != null)
            {
                r.Tare();
            }
        }

        public override State GetState()
        {
            return base.GetState();
        }

        public override UnityEngine.Vector2 GetCoP()
        {
            return new UnityEngine.Vector2(_smoothedCoP.x * coefficient.x, _smoothedCoP.y * coefficient.y);
        }

        public override UnityEngine.Vector2 GetRealCoP()
        {
            return RealCoP(_smoothedCoP);
        }

        /// <summary>
        /// Zero unless the state is Running; otherwise the sum of both plates' total weight at the
        /// current time.
        /// </summary>
        public override float GetWeight()
        {
            if (GetState() != State.Running)
            {
                return 0;
            }
            return GetLeftPlatformWeight(PlatformWeightFlag.Total) + GetRightPlatformWeight(PlatformWeightFlag.Total);
        }

        /// <summary>
        /// Zero when the left plate is missing, or closed here for being inactive.
        /// </summary>
        public float GetLeftPlatformWeight(PlatformWeightFlag flag)
        {
            KFORCEPlate l = GetLeftPlatform();
            if (l != null)
            {
                return l.GetWeight(DateTime.Now, flag);
            }
            return 0;
        }

        public UnityEngine.Vector2 GetLeftPlatformCoP()
        {
            KFORCEPlate l = GetLeftPlatform();
            if (l != null)
            {
                return l.GetCoP(DateTime.Now);
            }
            return UnityEngine.Vector2.zero;
        }

        public float GetRightPlatformWeight(PlatformWeightFlag flag)
        {
            KFORCEPlate r = GetRightPlatform();
            if (r != null)
            {
                return r.GetWeight(DateTime.Now, flag);
            }
            return 0;
        }

        public UnityEngine.Vector2 GetRightPlatformCoP()
        {
            KFORCEPlate r = GetRightPlatform();
            if (r != null)
            {
                return r.GetCoP(DateTime.Now);
            }
            return UnityEngine.Vector2.zero;
        }

        /// <summary>
        /// Zero unless Running. Front and Rear add the matching part of both plates, Left and Right
        /// give one plate's total, and any other flag gives the sum of both totals.
        /// </summary>
        public float GetWeight(WeightFlag flag)
        {
            if (GetState() != State.Running)
            {
                return 0;
            }

            switch (flag)
            {
                case WeightFlag.Front:
                    return GetLeftPlatformWeight(PlatformWeightFlag.Front) + GetRightPlatformWeight(PlatformWeightFlag.Front);
                case WeightFlag.Right:
                    return GetRightPlatformWeight(PlatformWeightFlag.Total);
                case WeightFlag.Rear:
                    return GetLeftPlatformWeight(PlatformWeightFlag.Rear) + GetRightPlatformWeight(PlatformWeightFlag.Rear);
                case WeightFlag.Left:
                    return GetLeftPlatformWeight(PlatformWeightFlag.Total);
                case WeightFlag.Total:
                default:
                    return GetLeftPlatformWeight(PlatformWeightFlag.Total) + GetRightPlatformWeight(PlatformWeightFlag.Total);
            }
        }

        /// <summary>
        /// Unlike the other CoP getters, not scaled by coefficient.
        /// </summary>
        public UnityEngine.Vector2 GetRawCoP()
        {
            return _rawCoP;
        }

        public override UnityEngine.Vector2 GetFlexibleModeCoP()
        {
            return new UnityEngine.Vector2(_flexibleModeCoP.x * coefficient.x, _flexibleModeCoP.y * coefficient.y);
        }

        public override UnityEngine.Vector2 GetOldFlexibleModeCoP()
        {
            return new UnityEngine.Vector2(_oldFlexibleModeCoP.x * coefficient.x, _oldFlexibleModeCoP.y * coefficient.y);
        }

        /// <summary>
        /// Side effect: an inactive plate is closed and set to null here, so this call and later
        /// ones return null.
        /// </summary>
        internal KFORCEPlate GetLeftPlatform()
        {
            if (_leftPlatform != null
                && !_leftPlatform.IsActive())
            {
                CloseLeftPlatform();
            }

            return _leftPlatform;
        }

        internal KFORCEPlate GetRightPlatform()
        {
            if (_rightPlatform != null
                && !_rightPlatform.IsActive())
            {
                CloseRightPlatform();
            }

            return _rightPlatform;
        }

        /// <summary>
        /// Closes any plate already held before wrapping the new port, so one side never keeps two
        /// open plates.
        /// </summary>
        internal void InitializeLeftPlatform(SerialPort serialPort)
        {
            if (_leftPlatform != null)
            {
                _leftPlatform.Close();
            }
            _leftPlatform = new KFORCEPlate(serialPort, KFORCEPlate.Side.Left);
        }

        internal void InitializeRightPlatform(SerialPort serialPort)
        {
            if (_rightPlatform != null)
            {
                _rightPlatform.Close();
            }
            _rightPlatform = new KFORCEPlate(serialPort, KFORCEPlate.Side.Right);
        }

        internal void CloseLeftPlatform()
        {
            if (_leftPlatform != null)
            {
                _leftPlatform.Close();
                _leftPlatform = null;
            }
        }

        internal void CloseRightPlatform()
        {
            if (_rightPlatform != null)
            {
                _rightPlatform.Close();
                _rightPlatform = null;
            }
        }

        internal static void SendMessageToPort(SerialPort serialPort, StaticVRByteCode message)
        {
            SendMessageToPort(serialPort, (byte)message);
        }

        /// <summary>
        /// The single byte is written only when the port exists and is open; otherwise nothing is
        /// sent.
        /// </summary>
        internal static void SendMessageToPort(SerialPort serialPort, byte message)
        {
            if (serialPort != null
                && serialPort.IsOpen)
            {
                serialPort.Write(new byte[] { message }, 0, 1);
            }
        }

        /// <summary>
        /// The steps run in this order: raw CoP from raw readings, then smoothed CoP from
        /// time-based readings, then the smoothed value is pushed into the average. The flexible
        /// CoP is read over the manager's smoothness duration, and the old flexible CoP comes from
        /// the raw CoP. A missing plate contributes zero CoP and zero weight, and if both are
        /// missing ComputeCoP returns zero. The smoothed weights go through GetLeftPlatform and
        /// GetRightPlatform, which can close an inactive plate partway through.
        /// </summary>
        internal void GetCoPFromKFORCEPlates()
        {
            UnityEngine.Vector2 leftPlatformCoP = _leftPlatform?.GetRawCoP() ?? UnityEngine.Vector2.zero;
            float leftPlatformWeight = _leftPlatform?.GetRawWeight(PlatformWeightFlag.Total) ?? 0;

            UnityEngine.Vector2 rightPlatformCoP = _rightPlatform?.GetRawCoP() ?? UnityEngine.Vector2.zero;
            float rightPlatformWeight = _rightPlatform?.GetRawWeight(PlatformWeightFlag.Total) ?? 0;

            _rawCoP = ComputeCoP(leftPlatformCoP, leftPlatformWeight, rightPlatformCoP, rightPlatformWeight);

            UnityEngine.Vector2 smoothedLeftPlatformCoP = _leftPlatform?.GetCoP(DateTime.Now) ?? UnityEngine.Vector2.zero;
            float smoothedLeftPlatformWeight = GetLeftPlatformWeight(PlatformWeightFlag.Total);

            UnityEngine.Vector2 smoothedRightPlatformCoP = _rightPlatform?.GetCoP(DateTime.Now) ?? UnityEngine.Vector2.zero;
            float smoothedRightPlatformWeight = GetRightPlatformWeight(PlatformWeightFlag.Total);

            _smoothedCoP = ComputeCoP(smoothedLeftPlatformCoP, smoothedLeftPlatformWeight, smoothedRightPlatformCoP, smoothedRightPlatformWeight);

            if (_flexibleModeCoPAverage == null)
            {
                _flexibleModeCoPAverage = new TimeScaledAverage<UnityEngine.Vector2>(500);
            }
            _flexibleModeCoPAverage.AddValue(_smoothedCoP);

            _flexibleModeCoP = _flexibleModeCoPAverage.GetLinearSmoothAvg(PersistentSingleton<StaticVR_Manager>.Instance.flexibleModeSmoothnessDuration);

            _oldFlexibleModeCoP = ComputeOldFlexibleModeCoP(_rawCoP);
        }

        /// <summary>
        /// Logs one error for each plate that is missing or not flowing, and returns true only when
        /// both plates exist and report data flow.
        /// </summary>
        internal bool IsDataFlow()
        {
            if (_leftPlatform == null)
                SolviraPackageDebug.LogError(@"Dataflow error", @"Left platform NULL", @"StaticVR");
            if (_leftPlatform != null
                && !_leftPlatform.IsDataFlow())
                SolviraPackageDebug.LogError(@"Dataflow error", @"Left platform is inactive", @"StaticVR");

            if (_rightPlatform == null)
                SolviraPackageDebug.LogError(@"Dataflow error", @"Right platform NULL", @"StaticVR");
            if (_rightPlatform != null
                && !_rightPlatform.IsDataFlow())
                SolviraPackageDebug.LogError(@"Dataflow error", @"Right platform is inactive", @"StaticVR");

            return _leftPlatform?.IsDataFlow() == true
                && _rightPlatform?.IsDataFlow() == true;
        }

        /// <summary>
        /// Recent raw CoPs paired with the time they were recorded; ComputeOldFlexibleModeCoP trims
        /// it to the last second.
        /// </summary>
        private List<KeyValuePair<UnityEngine.Vector2, DateTime>> _oldFlexibleModeCoPList = new List<KeyValuePair<UnityEngine.Vector2, DateTime>>();
        /// <summary>
        /// Adds the new raw CoP, drops entries older than one second, and averages the rest with
        /// weight index + 1, so newer entries count more. Example with samples a, b, c from oldest
        /// to newest: (1a + 2b + 3c) / 6.
        /// </summary>
        private UnityEngine.Vector2 ComputeOldFlexibleModeCoP(UnityEngine.Vector2 rawCoP)
        {
            _oldFlexibleModeCoPList.Add(new KeyValuePair<UnityEngine.Vector2, DateTime>(rawCoP, DateTime.Now));
            for (int index = _oldFlexibleModeCoPList.Count - 1; index >= 0; --index)
            {
                if ((DateTime.Now - _oldFlexibleModeCoPList[index].Value).TotalSeconds > 1)
                {
                    _oldFlexibleModeCoPList.RemoveAt(index);
                }
            }
            UnityEngine.Vector2 oldFlexibleModeCoP = UnityEngine.Vector2.zero;
            float weight = 0;
            for (int index = _oldFlexibleModeCoPList.Count - 1; index >= 0; --index)
            {
                float w = index + 1;
                oldFlexibleModeCoP += w * _oldFlexibleModeCoPList[index].Key;
                weight += w;
            }
            if (weight == 0)
            {
                return UnityEngine.Vector2.zero;
            }

            return oldFlexibleModeCoP / weight;
        }

        /// <summary>
        /// Forces the state machine, then closes both plates and every search probe, releasing
        /// their serial ports.
        /// </summary>
        public override void ForcedClosure()
        {
            if (_stateMachine != null)
            {
                _stateMachine.ForceState();
            }
            CloseLeftPlatform();
            CloseRightPlatform();
            KFORCEResearch.CloseAll();
        }

        /// <summary>
        /// Refuses while the machine runs and the manager reports the platforms found. Otherwise it
        /// closes all search probes and allows quitting.
        /// </summary>
        public override bool QuitAllowed(bool silentMode = false)
        {
            if (_stateMachine.IsRunning() && StaticVR_Manager.IsFound())
            {
                SolviraPackageDebug.Log("Blocked closure", "Serial ports must be released", StaticVR_Manager.Verbose, @"StaticVR");
                return false;
            }

            KFORCEResearch.CloseAll();
            SolviraPackageDebug.Log("Authorized closure", "Serial ports released", StaticVR_Manager.Verbose, @"StaticVR");
            return true;
        }
    }
}
