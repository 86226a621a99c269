/*
 * Edits the selected force plate's directional factors and balance, plus the StaticVR sensitivity,
 * and shows the centre of pressure with two cursors. Each slider handler builds a whole new
 * SensitiveFactors value: it copies the four unchanged parts from the device, replaces one, and
 * passes the result to the device's Factors method. Update redraws labels and sliders only when a
 * factor or the sensitivity differs from the cached values, while the cursors and coordinates
 * refresh every frame. Directional sliders work in percent and are multiplied by 0.01 before
 * reaching the device; balance and sensitivity are passed unscaled.
 */
using Solvira.Device.Platform.Internal.StaticVR;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal;
using UnityEngine.UI.Extensions;

namespace Solvira.Device.Platform.Internal.UI
{
    public class Atom_StaticVRSettings : MonoBehaviour
    {
        public RectTransform Cursor;
        public RectTransform TrueCursor;
        public Text CoPCoordinates;
        public Text RearText;
        public Slider RearSlider;
        public Text FrontText;
        public Slider FrontSlider;
        public Text LeftText;
        public Slider LeftSlider;
        public Text RightText;
        public Slider RightSlider;
        public Text BalanceText;
        public Slider BalanceSlider;

        public Text SensitivityText;
        public Slider SensitivitySlider;

        public Toggle FlexibleModeToggle;
        public GameObject FlexibleModeSettings;
        public Text FlexibleModeSmoothnessText;
        public Slider FlexibleModeSmoothnessSlider;
        private Image FlexibleModeSmoothnessSliderImage;


        // Start is called before the first frame update
        void Start()
        {
            // Replacing each event drops inspector listeners, so only these handlers run.
            RearSlider.onValueChanged = new Slider.SliderEvent();
            RearSlider.onValueChanged.AddListener(delegate (float value) { SetFactor_Rear(value); });

            FrontSlider.onValueChanged = new Slider.SliderEvent();
            FrontSlider.onValueChanged.AddListener(delegate (float value) { SetFactor_Front(value); });

            LeftSlider.onValueChanged = new Slider.SliderEvent();
            LeftSlider.onValueChanged.AddListener(delegate (float value) { SetFactor_Left(value); });

            RightSlider.onValueChanged = new Slider.SliderEvent();
            RightSlider.onValueChanged.AddListener(delegate (float value) { SetFactor_Right(value); });

            BalanceSlider.onValueChanged = new Slider.SliderEvent();
            BalanceSlider.onValueChanged.AddListener(delegate (float value) { SetBalance(value); });

            SensitivitySlider.onValueChanged = new Slider.SliderEvent();
            SensitivitySlider.onValueChanged.AddListener(delegate (float value) { SetSensitivity(value); });

            Update();
        }

        // Update is called once per frame
        void Update()
        {

            // Doubling and shifting here, then undoing it below, anchors the cursor at the scaled
            // CoP itself. For example, (0.2, 0.4) becomes (-0.6, -0.2) and then returns to anchors
            // (0.2, 0.4).
            Vector2 cursorPos = 2 * StaticVR_Manager.GetCoP() - Vector2.one;
            Cursor.anchorMin = Cursor.anchorMax = ((cursorPos + Vector2.one) * 0.5f);
            // The second cursor appears only when the scaled CoP differs from the real one. That
            // happens when sensitivity is not 1, or when the device reports different values for
            // the two.
            TrueCursor.gameObject.SetActive(StaticVR_Manager.GetCoP() != StaticVR_Manager.GetRealCoP());
            if (StaticVR_Manager.GetCoP() != StaticVR_Manager.GetRealCoP())
            {
                // Places the second cursor at the real CoP divided by sensitivity. With
                // sensitivity 2, a real CoP of (0.6, 0.4) anchors at (0.3, 0.2).
                cursorPos = 2 * (StaticVR_Manager.GetRealCoP() / PersistentSingleton<StaticVR_Manager>.Instance.sensitivity) - Vector2.one;
                TrueCursor.anchorMin = TrueCursor.anchorMax = ((cursorPos + Vector2.one) * 0.5f);
            }
            // Shows the unscaled real CoP to two decimal places.
            CoPCoordinates.text = StaticVR_Manager.GetRealCoP().ToString("F2");

            // With no device, the nullable comparisons are always unequal, so this block runs
            // every frame. Otherwise the -1 start values still force a refresh on the first frame,
            // unless a value is -1.
            if (prevFactor_Rear != StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Rear ||
                prevFactor_Front != StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Front ||
                prevFactor_Left != StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Left ||
                prevFactor_Right != StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Right ||
                prevFactor_Balance != StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Balance ||
                prevFactor_Sensitivity != PersistentSingleton<StaticVR_Manager>.Instance.sensitivity)
            {
                prevFactor_Rear = StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Rear ?? 0;
                prevFactor_Front = StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Front ?? 0;
                prevFactor_Left = StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Left ?? 0;
                prevFactor_Right = StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Right ?? 0;
                prevFactor_Balance = StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Balance ?? 0.5f;
                prevFactor_Sensitivity = PersistentSingleton<StaticVR_Manager>.Instance.sensitivity;

                RearText.text = TranslateText.GetTranslation("Rear", "Arrière") + " " + ((StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Rear ?? 0) * 100f).ToString("F0") + "%";
                // Directional sliders hold percent: a factor of 0.35 sets the slider to 35, and
                // the handler multiplies that back by 0.01. Setting the value fires onValueChanged
                // when it changes, and the handler compares against the device before writing.
                RearSlider.value = 100 * (StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Rear ?? 0);

                FrontText.text = TranslateText.GetTranslation("Front", "Avant") + " " + ((StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Front ?? 0) * 100f).ToString("F0") + "%";
                FrontSlider.value = 100 * (StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Front ?? 0);

                LeftText.text = TranslateText.GetTranslation("Left", "Gauche") + " " + ((StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Left ?? 0) * 100f).ToString("F0") + "%";
                LeftSlider.value = 100 * (StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Left ?? 0);

                RightText.text = TranslateText.GetTranslation("Right", "Droite") + " " + ((StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Right ?? 0) * 100f).ToString("F0") + "%";
                RightSlider.value = 100 * (StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Right ?? 0);

                BalanceText.text = TranslateText.GetTranslation("Balance", "Balance") + " " + ((StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Balance ?? 0) * 100f).ToString("F0") + "%";
                // The balance slider takes the factor unscaled, although its label shows it
                // multiplied by 100.
                BalanceSlider.value = (StaticVR_Manager.CurrentForcePlateDevice?.SensitiveFactors().Balance ?? 0);

                SensitivityText.text = TranslateText.GetTranslation("Sensitivity", "Sensibilité") + " " + (PersistentSingleton<StaticVR_Manager>.Instance.sensitivity).ToString("F2");
                SensitivitySlider.value = PersistentSingleton<StaticVR_Manager>.Instance.sensitivity;
            }

            // Balance controls are shown only while the plate is Running.
            BalanceText.transform.parent.gameObject.SetActive(StaticVR_Manager.IsReady());
        }

        /// <summary>
        /// Each factor setter returns early when there is no device. It writes only when the
        /// percent value, scaled by 0.01, differs from the stored factor.
        /// </summary>
        public void SetFactor_Rear(float value)
        {
            if (StaticVR_Manager.CurrentForcePlateDevice == null)
                return;
            if (StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Rear != 0.01f * value)
            {
                // Argument order is Rear, Front, Left, Right, Balance; only the first is replaced
                // here.
                StaticVR_Manager.CurrentForcePlateDevice.Factors(new SensitiveFactors(value * 0.01f, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Front, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Left, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Right, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Balance));
            }
        }
        public void SetFactor_Front(float value)
        {
            if (StaticVR_Manager.CurrentForcePlateDevice == null)
                return;
            if (StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Front != 0.01f * value)
            {
                StaticVR_Manager.CurrentForcePlateDevice.Factors(new SensitiveFactors(StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Rear, value * 0.01f, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Left, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Right, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Balance));
            }
        }
        public void SetFactor_Left(float value)
        {
            if (StaticVR_Manager.CurrentForcePlateDevice == null)
                return;
            if (StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Left != 0.01f * value)
            {
                StaticVR_Manager.CurrentForcePlateDevice.Factors(new SensitiveFactors(StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Rear, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Front, value * 0.01f, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Right, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Balance));
            }
        }
        public void SetFactor_Right(float value)
        {
            if (StaticVR_Manager.CurrentForcePlateDevice == null)
                return;
            if (StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Right != 0.01f * value)
            {
                StaticVR_Manager.CurrentForcePlateDevice.Factors(new SensitiveFactors(StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Rear, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Front, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Left, value * 0.01f, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Balance));
            }
        }

        public void SetBalance(float value)
        {
            if (StaticVR_Manager.CurrentForcePlateDevice == null)
                return;
            if (StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Balance != value)
            {
                StaticVR_Manager.CurrentForcePlateDevice.Factors(new SensitiveFactors(StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Rear, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Front, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Left, StaticVR_Manager.CurrentForcePlateDevice.SensitiveFactors().Right, value));
            }
        }

        /// <summary>
        /// Sensitivity is stored on the manager, but this slider handler changes nothing while no
        /// device is selected.
        /// </summary>
        public void SetSensitivity(float value)
        {
            if (StaticVR_Manager.CurrentForcePlateDevice == null)
                return;
            if (PersistentSingleton<StaticVR_Manager>.Instance.sensitivity != value)
            {
                PersistentSingleton<StaticVR_Manager>.Instance.sensitivity = value;
            }
        }

        /// <summary>
        /// Performs the same write as SetSensitivity, but without the device check.
        /// </summary>
        public void SetSensitivityValue(float value)
        {
            if (StaticVR_Manager.Instance.sensitivity != value)
            {
                StaticVR_Manager.Instance.sensitivity = value;
            }
        }

        /// <summary>
        /// Values from the last refresh. Update compares the device's current factors and the
        /// sensitivity against them.
        /// </summary>
        float prevFactor_Rear = -1;
        float prevFactor_Front = -1;
        float prevFactor_Left = -1;
        float prevFactor_Right = -1;
        float prevFactor_Balance = -1;
        float prevFactor_Sensitivity = -1;
    }
}
