/*
 * Edits the MotionVR direction factors, manual control, flexible mode and flexible-mode
 * smoothness, and shows their current values each frame. A cursor follows the sent roll and pitch,
 * and a line renderer draws the outline formed by the factors. Factor labels, sliders and the
 * outline are rebuilt only when one of six cached factor values changes, while the toggles and the
 * smoothness slider are written every frame. Smoothness is held by StaticVR_Manager and mapped
 * between 0.1 and 1.5 onto the slider's 0..1 range.
 */
using Solvira.Device.Platform.Internal.MotionVR;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal;
using UnityEngine.UI.Extensions;

namespace Solvira.Device.Platform.Internal.UI
{
    public class Atom_MotionVRSettings : MonoBehaviour
    {
        public RectTransform Cursor;
        public UILineRenderer AllFactorsFeedback;
        public Text RearText;
        public Slider RearSlider;
        public Text FrontText;
        public Slider FrontSlider;
        public Text LeftText;
        public Slider LeftSlider;
        public Text RightText;
        public Slider RightSlider;

        public Text BottomText;
        public Slider BottomSlider;

        public Text TopText;
        public Slider TopSlider;

        public Toggle ManualControlToggle;
        public Toggle FlexibleModeToggle;
        public GameObject FlexibleModeSettings;
        public Text FlexibleModeSmoothnessText;
        public Slider FlexibleModeSmoothnessSlider;
        private Image FlexibleModeSmoothnessSliderImage;


        // Start is called before the first frame update
        void Start()
        {
            // Replacing these events drops inspector listeners. The flexible-mode toggle instead
            // clears the listeners added from code before adding its own.
            ManualControlToggle.onValueChanged = new Toggle.ToggleEvent();
            ManualControlToggle.onValueChanged.AddListener(delegate (bool value) { ToggleManualControl(value); });

            FlexibleModeToggle.onValueChanged.RemoveAllListeners();
            FlexibleModeToggle.onValueChanged.AddListener(delegate (bool value) { ToggleFlexibleMode(value); });

            RearSlider.onValueChanged = new Slider.SliderEvent();
            RearSlider.onValueChanged.AddListener(delegate (float value) { SetRearFactor(value); });

            FrontSlider.onValueChanged = new Slider.SliderEvent();
            FrontSlider.onValueChanged.AddListener(delegate (float value) { SetFrontFactor(value); });

            LeftSlider.onValueChanged = new Slider.SliderEvent();
            LeftSlider.onValueChanged.AddListener(delegate (float value) { SetLeftFactor(value); });

            RightSlider.onValueChanged = new Slider.SliderEvent();
            RightSlider.onValueChanged.AddListener(delegate (float value) { SetRightFactor(value); });

            BottomSlider.onValueChanged = new Slider.SliderEvent();
            BottomSlider.onValueChanged.AddListener(delegate (float value) { SetBottomFactor(value); });

            TopSlider.onValueChanged = new Slider.SliderEvent();
            TopSlider.onValueChanged.AddListener(delegate (float value) { SetTopFactor(value); });

            // Adds to the existing event rather than replacing it. No value is passed because
            // SetFlexibleModeSmoothness reads the slider itself.
            FlexibleModeSmoothnessSlider.onValueChanged.AddListener(delegate (float value) { SetFlexibleModeSmoothness(); });
            // Found by path under the slider. Its colour shows whether flexible mode is active.
            FlexibleModeSmoothnessSliderImage = FlexibleModeSmoothnessSlider.transform.Find("Fill Area/Fill")?.GetComponent<Image>();
            Update();
        }

        // Update is called once per frame
        void Update()
        {
            Vector2 cursorPos = new Vector2(MotionVR_Manager.GetSentModifiers().Roll, MotionVR_Manager.GetSentModifiers().Pitch);
            // Roll and pitch are limited to the unit circle and then mapped from -1..1 to anchors
            // in 0..1. For example, (0.6, 0.8) gives (0.8, 0.9), and (1.2, 1.6) is normalized to
            // the same point.
            Cursor.anchorMin = Cursor.anchorMax = (((cursorPos.magnitude > 1 ? cursorPos.normalized : cursorPos) + Vector2.one) * 0.5f);

            // The -1 start values force a refresh on the first frame, unless a factor is itself
            // -1.
            if (prevFactor_Rear != MotionVR_Manager.FactorRear ||
                prevFactor_Front != MotionVR_Manager.FactorFront ||
                prevFactor_Left != MotionVR_Manager.FactorLeft ||
                prevFactor_Right != MotionVR_Manager.FactorRight ||
                prevFactor_Top != MotionVR_Manager.FactorTop ||
                prevFactor_Bottom != MotionVR_Manager.FactorBottom)
            {
                prevFactor_Rear = MotionVR_Manager.FactorRear;
                prevFactor_Front = MotionVR_Manager.FactorFront;
                prevFactor_Left = MotionVR_Manager.FactorLeft;
                prevFactor_Right = MotionVR_Manager.FactorRight;
                prevFactor_Top = MotionVR_Manager.FactorTop;
                prevFactor_Bottom = MotionVR_Manager.FactorBottom;

                MotionVRFactorsFeedback(AllFactorsFeedback, 32);
                RearText.text = TranslateText.GetTranslation("Rear", "Arrière") + " " + (MotionVR_Manager.FactorRear * 100f).ToString("F0") + "%";
                // Setting a slider value fires onValueChanged when the value changes. The setters'
                // equality checks stop that from writing the same factor back.
                RearSlider.value = MotionVR_Manager.FactorRear;

                FrontText.text = TranslateText.GetTranslation("Front", "Avant") + " " + (MotionVR_Manager.FactorFront * 100f).ToString("F0") + "%";
                FrontSlider.value = MotionVR_Manager.FactorFront;

                LeftText.text = TranslateText.GetTranslation("Left", "Gauche") + " " + (MotionVR_Manager.FactorLeft * 100f).ToString("F0") + "%";
                LeftSlider.value = MotionVR_Manager.FactorLeft;

                RightText.text = TranslateText.GetTranslation("Right", "Droite") + " " + (MotionVR_Manager.FactorRight * 100f).ToString("F0") + "%";
                RightSlider.value = MotionVR_Manager.FactorRight;

                BottomText.text = TranslateText.GetTranslation("Bottom", "Bas") + " " + (MotionVR_Manager.FactorBottom * 100f).ToString("F0") + "%";
                BottomSlider.value = MotionVR_Manager.FactorBottom;

                TopText.text = TranslateText.GetTranslation("Top", "Haut") + " " + (MotionVR_Manager.FactorTop * 100f).ToString("F0") + "%";
                TopSlider.value = MotionVR_Manager.FactorTop;
            }

            // Setting isOn fires onValueChanged when the value changes. The toggle handlers ignore
            // it when the manager already holds that value.
            ManualControlToggle.isOn = MotionVR_Manager.ManualControlEnabled;
            FlexibleModeToggle.isOn = MotionVR_Manager.FlexibleModeEnabled;
            FlexibleModeSmoothnessText.text = TranslateText.GetTranslation("Flexible mode smoothness", "Lissage du mode souple") + " " + StaticVR_Manager.GetFlexibleModeSmoothness().ToString("F2");
            FlexibleModeSmoothnessSlider.interactable = MotionVR_Manager.FlexibleModeEnabled;
            // InverseLerp maps smoothness to 0..1 and clamps it. For example, 0.8 gives (0.8 -
            // 0.1) / 1.4 = 0.5.
            FlexibleModeSmoothnessSlider.normalizedValue = Mathf.InverseLerp(0.1f, 1.5f, StaticVR_Manager.GetFlexibleModeSmoothness());
            // The fill is blue while flexible mode is on and grey otherwise.
            FlexibleModeSmoothnessSliderImage.color = MotionVR_Manager.FlexibleModeEnabled ? new Color32(31, 164, 222, 255) : new Color32(185, 185, 185, 255);

            // Manual control is offered only when MotionVR_Manager allows it.
            ManualControlToggle.gameObject.SetActive(PersistentSingleton<MotionVR_Manager>.Instance.allowManualControl);
        }

        /// <summary>
        /// Builds a closed outline: angles run from 0 to 360 degrees inclusive, so the first and
        /// last points meet. Between 90 and 270 degrees x is scaled by Left, and by Right
        /// elsewhere. Between 0 and 180 degrees y is scaled by Front, and by Rear elsewhere. Points
        /// are then mapped from -1..1 to 0..1. With 32 points, i = 8 gives about 92.9 degrees and
        /// uses Left and Front. Without a current dynamic platform device, every point collapses to
        /// (0.5, 0.5).
        /// </summary>
        void MotionVRFactorsFeedback(UILineRenderer lineRenderer, int pointsCount = 100)
        {
            Vector2[] points = new Vector2[pointsCount];
            for (int i = 0; i < pointsCount; ++i)
            {
                float angle = i * 360f / (pointsCount - 1f);
                float x = Mathf.Cos(angle * Mathf.Deg2Rad) * (angle > 90f && angle < 270f ? MotionVR_Manager.CurrentDynamicPlatformDevice?.FactorLeft ?? 0 : MotionVR_Manager.CurrentDynamicPlatformDevice?.FactorRight ?? 0);
                float y = Mathf.Sin(angle * Mathf.Deg2Rad) * (angle > 0 && angle < 180 ? MotionVR_Manager.CurrentDynamicPlatformDevice?.FactorFront ?? 0 : MotionVR_Manager.CurrentDynamicPlatformDevice?.FactorRear ?? 0);
                points[i] = (new Vector2(x, y) + Vector2.one) / 2;
            }
            lineRenderer.Points = points;
        }

        /// <summary>
        /// These handlers write to MotionVR_Manager only when the incoming value differs from the
        /// stored one.
        /// </summary>
        public void ToggleManualControl(bool value)
        {
            if (MotionVR_Manager.ManualControlEnabled != value)
            {
                MotionVR_Manager.ManualControlEnabled = value;
            }
        }

        public void ToggleFlexibleMode(bool value)
        {
            if (MotionVR_Manager.FlexibleModeEnabled != value)
            {
                MotionVR_Manager.FlexibleModeEnabled = value;
            }
        }

        public void SetRearFactor(float value)
        {
            if (MotionVR_Manager.FactorRear != value)
            {
                MotionVR_Manager.FactorRear = value;
            }
        }
        public void SetFrontFactor(float value)
        {
            if (MotionVR_Manager.FactorFront != value)
            {
                MotionVR_Manager.FactorFront = value;
            }
        }
        public void SetLeftFactor(float value)
        {
            if (MotionVR_Manager.FactorLeft != value)
            {
                MotionVR_Manager.FactorLeft = value;
            }
        }
        public void SetRightFactor(float value)
        {
            if (MotionVR_Manager.FactorRight != value)
            {
                MotionVR_Manager.FactorRight = value;
            }
        }
        public void SetBottomFactor(float value)
        {
            if (MotionVR_Manager.FactorBottom != value)
            {
                MotionVR_Manager.FactorBottom = value;
            }
        }
        public void SetTopFactor(float value)
        {
            if (MotionVR_Manager.FactorTop != value)
            {
                MotionVR_Manager.FactorTop = value;
            }
        }

        public void SetFlexibleModeSmoothness()
        {
            // The slider's 0..1 range maps linearly to 0.1..1.5. For example, 0.25 gives 0.1 +
            // 0.25 × 1.4 = 0.45.
            StaticVR_Manager.SetFlexibleModeSmoothness(Mathf.Lerp(0.1f, 1.5f, FlexibleModeSmoothnessSlider.normalizedValue));
        }

        /// <summary>
        /// Factor values from the last refresh. Update compares against them to decide whether
        /// labels, sliders and the outline need rebuilding.
        /// </summary>
        float prevFactor_Rear = -1;
        float prevFactor_Front = -1;
        float prevFactor_Left = -1;
        float prevFactor_Right = -1;
        float prevFactor_Top = -1;
        float prevFactor_Bottom = -1;
    }
}
