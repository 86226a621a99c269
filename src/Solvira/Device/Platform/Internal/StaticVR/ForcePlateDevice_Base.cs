/*
 * Models a force platform made of two side-by-side plates and the base device API built on it.
 * PlatformSetting holds one plate's size and the gap between plates. It merges each plate's CoP,
 * given in the range -1..1, into one CoP for the combined area, and converts between that relative
 * CoP and real units. The device holds the settings, a state machine and sensitivity factors. Its
 * own ComputeCoP reweights the plates by the balance factor, delegates to PlatformSetting, then
 * scales the result per direction. Initialize must run before RealCoP, RelativeCoP, GetSize or
 * ComputeCoP, since it creates the settings they read.
 */
using UnityEngine;
using System;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    /// <summary>
    /// Base for all forceplate devices (STATIC_VR, MOTION_VR...)
    /// </summary>
    public class ForcePlateDevice_Base : MonoBehaviour
    {
        [Serializable]
        public class PlatformSetting
        {
            /// <summary>
            /// Size of one plate; both plates share it.
            /// </summary>
            public Vector2 platformSize;
            /// <summary>
            /// Gap between the plates per axis; GetSize uses its absolute value, and ComputeCoP
            /// also tests the sign of its y part.
            /// </summary>
            public Vector2 platformSpace;

            /// <summary>
            /// Alternative merge: each plate's CoP is mapped from -1..1 to 0..1 (clamped by
            /// InverseLerp), merged per axis by GetCoPAxis, then mapped back to -1..1, so an axis
            /// with less than 2 total weight yields 0.
            /// </summary>
            public Vector2 GetCoP(Vector2 leftCoP, float leftWeight, Vector2 rightCoP, float rightWeight)
            {
                float x = GetCoPAxis(Mathf.InverseLerp(-1, 1, leftCoP.x), leftWeight, Mathf.InverseLerp(-1, 1, rightCoP.x), rightWeight, platformSize.x, platformSize.x + platformSpace.x);
                float y = GetCoPAxis(Mathf.InverseLerp(-1, 1, leftCoP.y), leftWeight, Mathf.InverseLerp(-1, 1, rightCoP.y), rightWeight, platformSize.y, platformSize.y + platformSpace.y);

                return new Vector2(x - 0.5f, y - 0.5f) * 2f;
            }

            /// <summary>
            /// Relative -1..1 to real units measured from the centre: with a total width of 492, x
            /// = 1 gives 246.
            /// </summary>
            public Vector2 ConvertCoP(Vector2 relativeCoP)
            {
                Vector2 globalSize = GetSize();
                return 0.5f * new Vector2(globalSize.x * relativeCoP.x, globalSize.y * relativeCoP.y);
            }

            /// <summary>
            /// Inverse of ConvertCoP: 246 on a width of 492 gives back 1.
            /// </summary>
            public Vector2 ConvertCoPInverted(Vector2 realCOP)
            {
                Vector2 globalSize = GetSize();
                return new Vector2(realCOP.x / (globalSize.x * 0.5f), realCOP.y / (globalSize.y * 0.5f));
            }

            /// <summary>
            /// Puts the left plate at the start of a span of size + space and the right plate at
            /// its end, then interpolates by the right plate's share of weight. Example with size
            /// 215 and space 277: the span is 492, centred deltas of 0.5 give 0.2185 and 0.7815,
            /// and equal weights return 0.5.
            /// </summary>
            private float GetCoPAxis(float leftDelta, float leftWeight, float rightDelta, float rightWeight, float size, float totalSpace)
            {
                if (leftWeight + rightWeight < 2)
                    return 0.5f;

                float leftCoP = leftDelta * size / totalSpace;
                float rightCoP = 1 - size / totalSpace + rightDelta * size / totalSpace;

                return Mathf.Lerp(leftCoP, rightCoP, rightWeight / (leftWeight + rightWeight));
            }

            /// <summary>
            /// Returns zero when both weights are zero, which avoids dividing by zero. Otherwise
            /// each CoP is moved to 0..1, scaled into its plate's place in the combined area,
            /// averaged by weight, and mapped back to -1..1.
            /// </summary>
            internal Vector2 ComputeCoP(Vector2 leftPlatformCoP, float leftWeight, Vector2 rightPlatformCoP, float rightWeight)
            {
                if (leftWeight + rightWeight == 0)
                {
                    return Vector2.zero;
                }

                Vector2 globalSize = GetSize();

                Vector2 realLeftCoP = (leftPlatformCoP + Vector2.one) / 2;
                Vector2 realRightCoP = (rightPlatformCoP + Vector2.one) / 2;

                // The left plate sits at the low-x end. Example with size 215 on a total width of
                // 492: a centred left CoP gives 0.5 * 215 / 492 = 0.2185 and a centred right CoP
                // gives 0.7815. Equal weights average to 0.5, which maps to 0, while the left
                // plate alone maps to -0.563.
                float leftCoPX = realLeftCoP.x * platformSize.x / globalSize.x;
                // A positive y gap puts the left plate at the low-y end and the right plate at the
                // high end, and a negative gap swaps them. With a zero gap both y values pass
                // through unchanged.
                float leftCoPY = platformSpace.y >= 0 ? realLeftCoP.y * platformSize.y / globalSize.y : 1 - (1 - realLeftCoP.y) * platformSize.y / globalSize.y;

                float rightCoPX = 1 - (1 - realRightCoP.x) * platformSize.x / globalSize.x;
                float rightCoPY = platformSpace.y <= 0 ? realRightCoP.y * platformSize.y / globalSize.y : 1 - (1 - realRightCoP.y) * platformSize.y / globalSize.y;

                return (new Vector2(leftCoPX, leftCoPY) * leftWeight + new Vector2(rightCoPX, rightCoPY) * rightWeight) / (leftWeight + rightWeight) * 2 - Vector2.one;
            }

            /// <summary>
            /// Whole footprint, for example (215, 360) + (277, 0) = (492, 360).
            /// </summary>
            public Vector2 GetSize() { return platformSize + new Vector2(Mathf.Abs(platformSpace.x), Mathf.Abs(platformSpace.y)); }
        }

        protected Vector2 _centerOfGravity;
        protected Solvira.Utility.StateMachine _stateMachine;
        internal PlatformSetting _platformModelSettings;

        public virtual void Initialize()
        {
            _platformModelSettings = new PlatformSetting();
            _stateMachine = new Solvira.Utility.StateMachine();
        }

        public virtual void Update() { }

        public virtual void Activate() { }

        /// <summary>
        /// Disabled whenever there is no state machine or it is not running; otherwise the current
        /// state's ID is read as a State value.
        /// </summary>
        public virtual State GetState()
        {
            if (_stateMachine == null || !_stateMachine.IsRunning())
            {
                return State.Disabled;
            }
            return (State)_stateMachine.GetStateID();
        }

        public virtual void Tare() { }

        public virtual Vector2 GetCoP()
        {
            Debug.LogWarning("GetCoP isn't defined. Please create an override!");
            return Vector2.zero;
        }

        public virtual Vector2 GetRealCoP()
        {
            Debug.LogWarning("GetRealCoP isn't defined. Please create an override!");
            return Vector2.zero;
        }

        public virtual Vector2 GetFlexibleModeCoP()
        {
            Debug.LogWarning("GetFlexibleModeCoP isn't defined. Please create an override!");
            return Vector2.zero;
        }

        public virtual Vector2 GetOldFlexibleModeCoP()
        {
            Debug.LogWarning("GetOldFlexibleModeCoP isn't defined. Please create an override!");
            return Vector2.zero;
        }

        public virtual float GetWeight()
        {
            Debug.LogWarning("GetWeight isn't defined. Please create an override!");
            GetState();
            return 0;
        }

        public virtual Vector2 RealCoP(Vector2 relativeCoP)
        {
            return _platformModelSettings.ConvertCoP(relativeCoP);
        }
        
        public virtual Vector2 RelativeCoP(Vector2 realCoP)
        {
            return _platformModelSettings.ConvertCoPInverted(realCoP);
        }

        public virtual Vector2 GetSize() { return _platformModelSettings.GetSize(); }

        /// <summary>
        /// Replaced as a whole by Factors and read back by SensitiveFactors(); ComputeCoP applies
        /// it.
        /// </summary>
        protected SensitiveFactors _sensitiveFactors = new SensitiveFactors(1, 1, 1, 1, 0.5f);

        public SensitiveFactors SensitiveFactors() { return _sensitiveFactors; }

        public void Factors(SensitiveFactors factors) { _sensitiveFactors = factors; }

        /// <summary>
        /// The plates' CoP with the factors: the balance shares the weight between the left plate
        /// (1 - Balance) and the right one (Balance), so 0.5 keeps the measured share; then each
        /// offset is scaled by its direction's factor, x below 0 being left and y below 0 rear.
        /// </summary>
        internal Vector2 ComputeCoP(Vector2 leftPlatformCoP, float leftWeight, Vector2 rightPlatformCoP, float rightWeight)
        {
            // Example with Balance 0.75 and 40 on each plate: the weights become 10 and 30, so the
            // right plate counts for 75%. A Balance of 0 or 1 leaves one side with zero weight.
            Vector2 cop = _platformModelSettings.ComputeCoP(leftPlatformCoP, leftWeight * (1 - _sensitiveFactors.Balance), rightPlatformCoP, rightWeight * _sensitiveFactors.Balance);
            // Example: cop.x of -0.4 with a Left factor of 1.5 gives -0.6; a value of exactly 0
            // takes the Right or Front factor.
            return new Vector2(cop.x * (cop.x < 0 ? _sensitiveFactors.Left : _sensitiveFactors.Right), cop.y * (cop.y < 0 ? _sensitiveFactors.Rear : _sensitiveFactors.Front));
        }

        /// <summary>
        /// Calls QuitAllowed with silentMode left false.
        /// </summary>
        public bool WantsToQuit() { return QuitAllowed(); }

        public virtual void ForcedClosure() { }

        public virtual bool QuitAllowed(bool silentMode = false) { return true; }

        public void CloseDevice() { }
    }
}
