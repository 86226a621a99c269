/*
 * Shows the live weight and the centre-of-pressure cursors from the StaticVR manager and offers a
 * tare button. It also runs in edit mode, where only the colours follow darkMode. In play mode,
 * Update refreshes the weight text at most every half second and moves the cursors every frame.
 * The left and right cursors appear only when the force plate setting is none or the MotionVR
 * plates, and the current device is then read as a two-plate device.
 */
using UnityEngine;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.Device.Platform;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Solvira.Tools;
using UnityEngine.UI;
using System;

namespace Solvira.Device.Platform.Internal.UI
{
    /// <summary>
    /// Displays the weight and the centers of pressure measured by StaticVR
    /// </summary>
    [ExecuteInEditMode]
    public class Atom_StaticVRFeedback : MonoBehaviour
    {
        public Text WeightText;
        public RectTransform cursorLeft;
        public RectTransform cursorRight;
        public RectTransform cursorGlobal;
        public Button TareButton;

        public Image Background;
        public bool darkMode = true;


        /// <summary>
        /// This starts at DateTime's default value, so the first play-mode Update always refreshes
        /// the weight.
        /// </summary>
        private DateTime _lastUpdate;

        // Start is called before the first frame update
        void Start()
        {

            if (Application.isPlaying)
            {
                // Replacing the event drops any listeners set in the Inspector, leaving Tare as
                // the only handler.
                TareButton.onClick = new Button.ButtonClickedEvent();
                TareButton.onClick.AddListener(() =>
                {
                    Tare();
                });

                // Calling Update here fills the weight and cursors before the first frame instead
                // of waiting for one.
                Update();
            }

            WeightText.color = darkMode ? new Color(1f, 1f, 1f, 1f) : new Color(.2509804f, .2509804f, .2588235f, 1f);

            Background.color = darkMode ? new Color(.2924528f, .2924528f, .2924528f, 1f) : new Color(1f, 1f, 1f, 1f);
        }

        // Update is called once per frame
        void Update()
        {

            if (Application.isPlaying)
            {
                TimeSpan elapsed = DateTime.Now - _lastUpdate;
                if (elapsed.TotalSeconds > .5f)
                {
                    WeightText.text = TranslateText.GetTranslation("Weight: ", "Poids : ") + Solvira.PatientManager.Settings.Conversion.ConvertToCurrentUnitSystemToString(StaticVR_Manager.GetWeight(), Solvira.PatientManager.Settings.Units.Mass_kg, 2, "");

                    _lastUpdate = System.DateTime.Now;
                }


                // The clamped CoP is treated as a range of -1 to 1 and mapped to anchors from 0 to
                // 1, so (-1, 0.5) becomes (0, 0.75).
                cursorGlobal.anchorMin = cursorGlobal.anchorMax = (StaticVR_Manager.ClampCoP(Solvira.Device.Platform.StaticVR.GetCoP()) + Vector2.one) * .5f;

                if (Solvira.PatientManager.Settings.DeviceSettings.GetForcePlateDevice() == ForcePlateDevice.NONE
                    || Solvira.PatientManager.Settings.DeviceSettings.GetForcePlateDevice() == ForcePlateDevice.MOTIONVR_PLATES)
                {
                    cursorLeft.gameObject.SetActive(true);
                    cursorRight.gameObject.SetActive(true);

                    // For these two settings, the cast requires the current device to be a
                    // ForcePlateDevice_KFORCEPlates.
                    cursorLeft.anchorMin = cursorLeft.anchorMax = (StaticVR_Manager.ClampCoP(((ForcePlateDevice_KFORCEPlates)StaticVR_Manager.CurrentForcePlateDevice).GetLeftPlatformCoP()) + Vector2.one) * .5f;
                    cursorRight.anchorMin = cursorRight.anchorMax = (StaticVR_Manager.ClampCoP(((ForcePlateDevice_KFORCEPlates)StaticVR_Manager.CurrentForcePlateDevice).GetRightPlatformCoP()) + Vector2.one) * .5f;
                }
                else
                {
                    cursorLeft.gameObject.SetActive(false);
                    cursorRight.gameObject.SetActive(false);
                }
            }
            else
            {
                // The colours are reapplied every edit-mode frame, so a darkMode change in the
                // Inspector shows at once.
                WeightText.color = darkMode ? new Color(1f, 1f, 1f, 1f) : new Color(.2509804f, .2509804f, .2588235f, 1f);

                Background.color = darkMode ? new Color(.2924528f, .2924528f, .2924528f, 1f) : new Color(1f, 1f, 1f, .5f);
            }
        }


        #region Tare


        public void Tare()
        {
            StaticVR_Manager.Tare();
        }

        #endregion
    }
}
