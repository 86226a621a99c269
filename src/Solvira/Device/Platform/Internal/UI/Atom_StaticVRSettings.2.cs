using I2.Loc;
using PopupComponent;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.Lib.Tools;
using Solvira.PatientManager.Settings;

namespace Solvira.Device.Platform.Internal.UI
{
    /// <summary>
    /// Let the operator change the sensitivity of the platform
    /// </summary>
    public class Atom_StaticVRSettings : MonoBehaviour
    {
        public Text SensitivityText;

        public Slider Sensitivity;

        // Start is called before the first frame update
        void Start()
        {
            // A fresh event discards inspector listeners. The slider works in percent and is
            // clamped to a 0.1 to 3 factor, so a slider value of 250 gives 2.5.
            Sensitivity.onValueChanged = new Slider.SliderEvent();
            Sensitivity.onValueChanged.AddListener((value) =>
            {
                SetSensitivityValue(Mathf.Clamp(value / 100f, 0.1f, 3f));
            });
            Sensitivity.wholeNumbers = true;


            Update();
        }

        // Update is called once per frame
        void Update()
        {
            SensitivityText.text = TranslateText.GetTranslation("Sensitivity: ", "Sensibilité : ") + (StaticVR_Manager.Instance.sensitivity*100f).ToString("F2")+"%";
            // The slider is written back from the manager every frame, so the manager value stays
            // the source of truth.
            Sensitivity.value = StaticVR_Manager.Instance.sensitivity*100f;
        }

        public void SetSensitivityValue(float value)
        {
            // Only writes when the value differs, so echoing the value from Update doesn't
            // reassign the same sensitivity.
            if (StaticVR_Manager.Instance.sensitivity != value)
            {
                StaticVR_Manager.Instance.sensitivity = value;
            }
        }
    }
}
