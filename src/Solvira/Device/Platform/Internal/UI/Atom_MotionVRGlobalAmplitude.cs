/*
 * Binds a global amplitude slider and a row of preset buttons to MotionVR_Manager.FactorGlobal,
 * and refreshes the label every frame. Because of ExecuteInEditMode the component also runs in the
 * editor, where only the dark or light styling of the label and slider handle is applied.
 */
using Solvira.Device.Platform.Internal.MotionVR;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal;
using UnityEngine.UI.Extensions;

namespace Solvira.Device.Platform.Internal.UI
{
    [ExecuteInEditMode]
    public class Atom_MotionVRGlobalAmplitude : MonoBehaviour
    {
        public Text AmplitudeText;
        public Slider Amplitude;
        public Button[] Presets;
        public bool darkMode = true;
        private Transform handleLightMode;


        // Start is called before the first frame update
        void Start()
        {
            if (Application.isPlaying)
            {
                Amplitude.onValueChanged = new Slider.SliderEvent();
                Amplitude.onValueChanged.AddListener(delegate (float value) { ForceAmplitude(value); });

                // Button i requests amplitude i * 0.25, clamped to 0..1. Five buttons therefore
                // give 0, 0.25, 0.5, 0.75 and 1, and any extra buttons all give 1.
                for (int i = 0; i < Presets.Length; ++i)
                {
                    // The copy gives each closure its own index instead of sharing the loop
                    // variable.
                    int index = i;
                    Presets[index].onClick = new Button.ButtonClickedEvent();
                    Presets[index].onClick.AddListener(delegate () { Debug.Log($"Press button {index} : {index * 0.25f}"); 
                        SetAmplitude(Mathf.Clamp01(index * 0.25f));
                    });
                }
                Update();
            }
           
            AmplitudeText.color = darkMode ? new Color(1, 1, 1) : new Color(0.2509804f, 0.2509804f, 0.2588235f);
            if (handleLightMode == null)
            {
                // Looked up once by path. The light-mode handle is shown only when darkMode is
                // off.
                handleLightMode = Amplitude.transform.Find("Handle Slide Area/Handle/HandleLightMode");
            }

            handleLightMode.gameObject.SetActive(!darkMode);
        }

        // Update is called once per frame
        void Update()
        {
            if (Application.isPlaying)
            {
                // The percentage is rounded to a whole number, so a factor of 0.756 shows as 76%.
                AmplitudeText.text = TranslateText.GetTranslation("Global: ", "Global : ") + (MotionVR_Manager.FactorGlobal * 100f).ToString("F0") + "%";
                // Setting the slider value fires onValueChanged when the value changes.
                // ForceAmplitude's equality check stops that from writing the same value back.
                Amplitude.value = MotionVR_Manager.FactorGlobal;

                // The slider and the presets are locked while a preset transition is running.
                Amplitude.interactable = !MotionVR_Manager.IsPresetCoroutineRunning();
                foreach (Button presetButton in Presets)
                {
                    presetButton.interactable = !MotionVR_Manager.IsPresetCoroutineRunning();
                }
            }

            else
            {
                AmplitudeText.color = darkMode ? new Color(1, 1, 1) : new Color(0.2509804f, 0.2509804f, 0.2588235f);
                if (handleLightMode == null)
                {
                    handleLightMode = Amplitude.transform.Find("Handle Slide Area/Handle/HandleLightMode");
                }

                handleLightMode.gameObject.SetActive(!darkMode);
            }
        }
        /// <summary>
        /// Dragging the slider sets FactorGlobal directly, whereas the preset buttons go through
        /// SetFactorPreset.
        /// </summary>
        public void ForceAmplitude(float value)
        {
            if (MotionVR_Manager.FactorGlobal != value)
            {
                MotionVR_Manager.FactorGlobal = value;
            }
        }
        public void SetAmplitude(float value)
        {
            if (MotionVR_Manager.FactorGlobal != value)
            {
                MotionVR_Manager.SetFactorPreset(value);
                
            }
        }

    }
}
