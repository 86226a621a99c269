/*
 * Keeps the menu widgets and the shared Variables singleton in step. Start copies Variables into
 * the toggles, sliders and fields. Update then copies the widgets back into Variables every frame,
 * so the widgets are the source of truth while the menu runs. When the communication
 * initialization or parameters-update event fires, a flag makes the next Update rerun Start, so
 * the widgets show the new values before they are read back.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class UIManagerMenu : MonoBehaviour
{
    #region Variables
    /// <summary>
    /// True only until the first Update, which reads the measures from the measuresFromGP texts;
    /// after that, those texts are written from Variables instead.
    /// </summary>
    private bool _first_update = true;
    /// <summary>
    /// Set when the patient-management software's parameters arrive or change, so the next Update
    /// fills the widgets from Variables as Start does.
    /// </summary>
    private bool _initialized;
    #endregion

    #region Components

    public MeasuresBlock measuresBlock;

    public Toggle Toggle_MeasureMode;
    public Toggle Toggle_Asservissement;
    public Toggle Toggle_ShowArrows;
    public Toggle Toggle_ShowRod;
    public Toggle Toggle_Environnement;

    public InputField InputField_RFTAngle;
    public InputField InputField_MeasuresCount;
    public SliderBlock Slider_VVSD_RotationSpeed;
    public SliderBlock Slider_VVSD_Distance;
    public SliderBlock_InputField Slider_Tolerence;

    public GameObject[] GameObjects_VVSD;
    public GameObject[] GameObjects_RFT;

    public Toggle Toggle_Inclinaison;
    public GameObject[] GameObjects_Inclinaison;
    public InputField[] InputFields_headAngles;
    public Toggle Toggle_RodImage;
    public Toggle[] Toggles_RodImages;
    public RectTransform[] Transform_RodImages;
    public Text[] measuresFromGP;

    #endregion

    #region Unity Methods

    void Awake()
    {
        // The listeners only set a flag, and the refill itself runs in the next Update.
        Solvira.PatientManager.Communication.OnInitialization.AddListener(() => _initialized = true);
        Solvira.PatientManager.Communication.OnParametersUpdate.AddListener(() => _initialized = true);
    }

    void Start()
    {

        // On the very first load, when a gp.lock file sits beside the data folder, the widgets are
        // left untouched and only the flag is cleared; a later Start, run from the update flag,
        // fills them.
        if (Variables.Instance.isFirstLoading && File.Exists(Application.dataPath + @"/../gp.lock"))
        {
            Variables.Instance.isFirstLoading = false;
            return;
        }

        Toggle_MeasureMode.isOn = (Variables.Instance.currentMode == Variables.Modes.VERTICAL);
        Toggle_Environnement.isOn = (Variables.Instance.currentRFTType == Variables.RFTTypes.BOX);
        Slider_VVSD_RotationSpeed.SetValue(Variables.Instance.rotationSpeed);
        Slider_VVSD_Distance.SetValue(Variables.Instance.VVSDRodDistance);
        Toggle_Asservissement.isOn = Variables.Instance.asservissement;
        Toggle_ShowArrows.isOn = Variables.Instance.showArrows;
        InputField_RFTAngle.text = Variables.Instance.RFTAngle.ToString("F0");
        // inclinaion
        Toggle_Inclinaison.isOn = Variables.Instance.modeInclinaison;
        Slider_Tolerence.SetValue(Variables.Instance.headAngleTolerance);
        for (int i = 0; i < InputFields_headAngles.Length; i++)
        {
            // Fields past the end of headAngles keep their text: with 3 fields and 2 stored
            // angles, the third is left as it was.
            if (InputFields_headAngles[i] && Variables.Instance && i < Variables.Instance.headAngles.Count) 
            {
                // F2 with commas swapped for dots shows 1.5 as "1.50" whatever the culture's
                // decimal separator.
                InputFields_headAngles[i].text = Variables.Instance.headAngles[i].ToString("F2").Replace(",", ".");
            }
        }


        measuresBlock.SetMeasuresArray(Variables.Instance.angles);

        Toggle_RodImage.isOn = (Variables.Instance.currentType == Variables.Types.ROD);
        // Clamp moves an out-of-range index to the nearest end: with 4 toggles, 7 turns on the
        // last one and -1 the first.
        Toggles_RodImages[Mathf.Clamp(Variables.Instance.imageIndex, 0, Toggles_RodImages.Length - 1)].isOn = true;
    }

    void Update()
    {
        // The flag is cleared before Start runs, so there is one refill per frame even if both
        // events fired in that frame.
        if (_initialized)
        {
            _initialized = false;
            Start();
        }
        if (_first_update)
        {
            Variables.Instance.angles.Clear();

            // The count comes from InputField_MeasuresCount: "3" reads the first three
            // measuresFromGP texts as floats.
            for (int i = 0; i < int.Parse(InputField_MeasuresCount.text); i++)
            {
                Variables.Instance.angles.Add(float.Parse(measuresFromGP[i].text));
            }
            measuresBlock.SetMeasuresArray(Variables.Instance.angles);
            _first_update = false;
        }
        else
        {
            // Min bounds the loop by both lengths, so extra texts or extra angles are left alone.
            for (int i = 0; i < Mathf.Min(measuresFromGP.Length, Variables.Instance.angles.Count); i++)
            {
                measuresFromGP[i].text = Variables.Instance.angles[i].ToString();
            }
        }

        // This runs every frame, so the selected rod-image toggle follows imageIndex even when the
        // index changes outside this menu.
        Toggles_RodImages[Mathf.Clamp(Variables.Instance.imageIndex, 0, Toggles_RodImages.Length - 1)].isOn = true;

        foreach (var go in GameObjects_VVSD)
        {
            go.SetActive(Variables.Instance.currentExercice == Variables.Exercices.VVSD);
        }
        foreach (var go in GameObjects_RFT)
        {
            go.SetActive(Variables.Instance.currentExercice == Variables.Exercices.RFT);
        }

        // From here on the widgets are written back into Variables, overwriting any value set
        // elsewhere since the last frame.
        Variables.Instance.currentMode = (Toggle_MeasureMode.isOn ? Variables.Modes.VERTICAL : Variables.Modes.HORIZONTAL);
        Variables.Instance.currentRFTType = (Toggle_Environnement.isOn ? Variables.RFTTypes.BOX : Variables.RFTTypes.ROOM);
        Variables.Instance.rotationSpeed = Slider_VVSD_RotationSpeed.GetValue();
        Variables.Instance.VVSDRodDistance = Mathf.RoundToInt(Slider_VVSD_Distance.GetValue());
        Variables.Instance.asservissement = Toggle_Asservissement.isOn;
        Variables.Instance.showArrows = Toggle_ShowArrows.isOn;
        try
        {
            // int.Parse rejects decimals, so "18.5" or empty text throws and the angle becomes 0.
            Variables.Instance.RFTAngle = int.Parse(InputField_RFTAngle.text);
        }
        catch (Exception)
        {
            Variables.Instance.RFTAngle = 0.0F;
        }

        // angles is replaced by a new list every frame, so a reference to the old list stops
        // tracking it.
        Variables.Instance.angles = measuresBlock.GetMeasuresArray().ToList();
        // Rebuilt from scratch each frame. Empty or non-numeric fields are skipped, so the list
        // can be shorter than the field array and later angles shift down.
        Variables.Instance.headAngles.Clear();
        foreach (var field in InputFields_headAngles)
        {
            if (field.text != "")
            {
                try
                {
                    float angle = float.Parse(field.text.Replace(",", "."));
                    Variables.Instance.headAngles.Add(angle);
                }
                catch (Exception)
                {}
            }
        }

        Variables.Instance.modeInclinaison = this.Toggle_Inclinaison.isOn;
        foreach (GameObject go in GameObjects_Inclinaison)
        {
            go.SetActive(this.Toggle_Inclinaison.isOn);
        }
        Variables.Instance.headAngleTolerance = Slider_Tolerence.GetValue();


        for (int i = 0; i < Transform_RodImages.Length; i++)
        {
            // Horizontal mode turns each rod image -90 degrees about Z, and vertical mode resets
            // it to zero.
            Transform_RodImages[i].localEulerAngles = (Variables.Instance.currentMode == Variables.Modes.VERTICAL) ? Vector3.zero : new Vector3(0, 0, -90);
        }
        Variables.Instance.currentType = (Toggle_RodImage.isOn) ? Variables.Types.ROD : Variables.Types.IMAGE;
    }

    #endregion

    #region Methods

    public int GetCurrentImageUsed()
    {
        return Variables.Instance.imageIndex;
    }

    /// <summary>
    /// Set the image used for the ROD exercices. This method is used by the toggle UI;s events.
    /// </summary>
    /// <param name="value">Index of the image in UI</param>
    public void SetCurrentImageUsed(int value)
    {
        try
        {
            // Any int is stored as given; Start and Update clamp it when they choose a toggle.
            Variables.Instance.imageIndex = value;
        }
        catch(Exception)
        {
            Variables.Instance.imageIndex = 0;
        }
    }
    #endregion
}
