/*
 * Holds the scaling shared by every motion platform device and a default command surface that
 * derived devices override. ApplyFactors scales incoming pitch, roll and heave modifiers with a
 * separate factor for each direction of each axis. SetFactorPreset glides all seven factors toward
 * one value over several frames in a coroutine. Initialize must run before GetState can report
 * anything but Disabled, because the state machine it reads is created there. Send only logs an
 * error here, so a device that talks to hardware has to override it.
 */
using Solvira.Utility;
using System.Collections;
using UnityEngine;

namespace Solvira.Device.Platform.Internal.MotionVR
{
    public class DynamicPlatformDevice_Base : MonoBehaviour
    {
        #region Factors
        [Header("Factors")]
        internal float _factorGlobal = 0.25f;
        /// <summary>
        /// Every factor starts at 0.25. FactorGlobal is moved by presets but ApplyFactors never
        /// reads it.
        /// </summary>
        public float FactorGlobal { get { return _factorGlobal; } set { _factorGlobal = value; } }

        internal float _factorFront = 0.25f;
        public float FactorFront { get { return _factorFront; } set { _factorFront = value; } }

        internal float _factorRear = 0.25f;
        public float FactorRear { get { return _factorRear; } set { _factorRear = value; } }

        internal float _factorLeft = 0.25f;
        public float FactorLeft { get { return _factorLeft; } set { _factorLeft = value; } }

        internal float _factorRight = 0.25f;
        public float FactorRight { get { return _factorRight; } set { _factorRight = value; } }

        internal float _factorTop = 0.25f;
        public float FactorTop { get { return _factorTop; } set { _factorTop = value; } }

        internal float _factorBottom = 0.25f;
        public float FactorBottom { get { return _factorBottom; } set { _factorBottom = value; } }
        #endregion Factors
        
        /// <summary>
        /// The motion-system device overwrites these limits from project settings in Initialize.
        /// </summary>
        internal float MaxPitchAmplitude  = 24f; // +/-24°
        internal float MaxRollAmplitude = 24f; // +/-24°
        internal float MaxHeaveAmplitude = 0.15f; // +/-0.15m

        protected StateMachine _stateMachine = null;
        protected Coroutine _moveFactorsCoroutine = null;

        //**************************************************************************
        // DEVICE COMMANDS
        //**************************************************************************
        public virtual void Initialize() => _stateMachine = new StateMachine();

        public virtual void Activate() { }
        
        /// <summary>
        /// Reports Disabled when no state machine exists or it has stopped. Otherwise the running
        /// state's integer ID is cast to State, so state IDs must match State values.
        /// </summary>
        public virtual State GetState() => (_stateMachine != null && _stateMachine.IsRunning()) ? (State)_stateMachine.GetStateID() : State.Disabled;

        public virtual void SetFactorPreset(float percentage)
        {
            // Stopping the previous glide first keeps only one coroutine writing the factors. The
            // new glide starts from wherever the stopped one left them.
            if (_moveFactorsCoroutine != null)
                StopCoroutine(_moveFactorsCoroutine);
            _moveFactorsCoroutine = StartCoroutine(MoveFactors(percentage));
        }

        /// <summary>
        /// True while a glide is in progress. MoveFactors clears the handle when it reaches its
        /// target.
        /// </summary>
        public virtual bool IsPresetCoroutineRunning() => _moveFactorsCoroutine != null;

        public virtual void Update() { }

        internal virtual void Send(LogicalModifiers logicalModifiers)
        {
            Debug.LogError("[MotionVR] Can't send data : No override found");
        }

        public LogicalModifiers ApplyFactors(LogicalModifiers modifiers)
        {
            // A null input yields a zero pose rather than throwing.
            if (modifiers == null)
                return new LogicalModifiers(0, 0, 0);
            return new LogicalModifiers(ApplyFactor(modifiers.Pitch, FactorRear, FactorFront),
                                        ApplyFactor(modifiers.Roll,  FactorLeft, FactorRight),
                                        ApplyFactor(modifiers.Heave, FactorBottom, FactorTop));
        }

        /// <summary>
        /// Positive values use the upper factor and negative ones the lower. With FactorFront 0.25
        /// and FactorRear 0.5, a pitch of 0.8 becomes 0.2 and a pitch of -0.8 becomes -0.4. Zero
        /// takes the positive branch but stays zero.
        /// </summary>
        private float ApplyFactor(float value, float factorMin, float factorMax)
        {
            return value >= 0 ? value * factorMax : value * factorMin;
        }

        private IEnumerator MoveFactors(float percentage)
        {
            float base_factorGlobal = FactorGlobal;
            float base_factorFront = FactorFront;
            float base_factorRear = FactorRear;
            float base_factorLeft = FactorLeft;
            float base_factorRight = FactorRight;
            float base_factorTop = FactorTop;
            float base_factorBottom = FactorBottom;
            // The duration follows the largest distance any of the six directional factors must
            // travel, not FactorGlobal. Moving from all 0.25 to 1 gives diff 0.75 and a 2.25 s
            // glide. When diff is 0 the loop is skipped and the values are set at once.
            float diff = Mathf.Max(Mathf.Abs(percentage - FactorFront), Mathf.Abs(percentage - FactorRear), Mathf.Abs(percentage - FactorLeft), Mathf.Abs(percentage - FactorRight), Mathf.Abs(percentage - FactorTop), Mathf.Abs(percentage - FactorBottom));
            float time = 0;
            float duration = 3f * diff;
            while (duration > 0 && time < duration)
            {
                time += Time.deltaTime;
                // Mathf.Lerp clamps t to 1, so the last frame, where time may pass duration, does
                // not overshoot the target.
                FactorGlobal = Mathf.Lerp(base_factorGlobal, percentage, time / duration);
                FactorFront = Mathf.Lerp(base_factorFront, percentage, time / duration);
                FactorRear = Mathf.Lerp(base_factorRear, percentage, time / duration);
                FactorLeft = Mathf.Lerp(base_factorLeft, percentage, time / duration);
                FactorRight = Mathf.Lerp(base_factorRight, percentage, time / duration);
                FactorTop = Mathf.Lerp(base_factorTop, percentage, time / duration);
                FactorBottom = Mathf.Lerp(base_factorBottom, percentage, time / duration);

                yield return new WaitForEndOfFrame();
            }

            // Writing the exact target after the loop removes anything left by the last lerp step.
            FactorFront = percentage;
            FactorRear = percentage;
            FactorLeft = percentage;
            FactorRight = percentage;
            FactorTop = percentage;
            FactorBottom = percentage;
            FactorGlobal = percentage;
            _moveFactorsCoroutine = null;
        }

        public bool WantsToQuit() => QuitAllowed(false);
        public virtual void ForcedClosure() { }

        public virtual bool QuitAllowed(bool silentMode = false) => true;

        public void CloseDevice()
        {
        }

    }
}
