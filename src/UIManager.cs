/*
 * Drives the operator panel. Start copies the shared Variables settings into the sliders. Each
 * frame while communication is established, Update shows measure and tilt progress, head and rod
 * angles and the mode, writes the slider values back into Variables, and shows a tilt warning on
 * the side the head leans. It reads its state from SubjectiveVerticalRotation and passes the quit
 * button to it.
 */
using UnityEngine;
using UnityEngine.UI;


public class UIManager : MonoBehaviour
{
    private static UIManager _instance;
    public static UIManager Instance { get { return _instance; } }

    public SubjectiveVerticalRotation subjectiveVerticalRotation;
    public Text Text_Measure, Text_Inclinaison, Text_HeadAngle, Text_RodAngle, Text_Mode;
    public Image Image_Vertical, Image_Horizontal;
    public SliderBlock Slider_backgroundSize, Slider_scrollSpeed, Slider_tolerence;
    public GameObject panel_inclinaison, panel_TiltError, panel_TiltError_head, text_TiltError_Left, text_TiltError_Right, Image_TiltError_Left, Image_TiltError_Right;
    public GameObject finalResultPanel; 
    // Use this for initialization
    void Awake()
    {
        // Keeps the first instance as Instance and destroys the GameObject of any later one.
        if (_instance == null)
        {
            _instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    void Start()
    {
        Slider_backgroundSize.SetValue(Variables.Instance.VVSDRodDistance);
        Slider_scrollSpeed.SetValue(Variables.Instance.rotationSpeed);
        Slider_tolerence.SetValue(Variables.Instance.headAngleTolerance);

        // Fills the texts once before the first frame.
        Update();
    }

    // Update is called once per frame
    void Update()
    {
        bool debugMode = false; /////// HERE CHANGE TO TRUE FOR DEBUG MODE
        // Nothing updates until communication is established; the local debugMode flag lets the
        // panel run without it.
        if (Solvira.PatientManager.Communication.CommunicationEtablished || debugMode)
        {
            Slider_backgroundSize.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.VVSD);
            Slider_scrollSpeed.gameObject.SetActive(Variables.Instance.currentExercice == Variables.Exercices.VVSD);
            // Shown one-based, e.g. index 2 of 5 angles reads 3/5.
            Text_Measure.text = (subjectiveVerticalRotation.measureIndex + 1).ToString("F0") + "/" + Variables.Instance.angles.Count.ToString("F0");
            // Past the last head angle the tilt line reads "Terminé".
            if (subjectiveVerticalRotation.tiltIndex < Variables.Instance.headAngles.Count)
                Text_Inclinaison.text = (subjectiveVerticalRotation.tiltIndex + 1).ToString("F0") + "/" + Variables.Instance.headAngles.Count.ToString("F0") + " : " + Variables.Instance.headAngles[subjectiveVerticalRotation.tiltIndex].ToString();
            else
                Text_Inclinaison.text = "Terminé";
            // Green when the head is within half the tolerance of the target, red otherwise.
            Text_HeadAngle.text = ColoredAngleToString(subjectiveVerticalRotation.GetHeadAngle(), subjectiveVerticalRotation.GetWantedHeadRotation(), subjectiveVerticalRotation.GetTolerance() / 2.0F, "F1");
            Text_RodAngle.text = AngleToString(subjectiveVerticalRotation.GetRodAngle(), "F1");
            Text_Mode.text = I2.Loc.LocalizationManager.GetTranslation(Variables.Instance.currentMode.ToString());

            panel_inclinaison.SetActive(Variables.Instance.modeInclinaison);

            // Distance and speed are rounded to whole numbers each frame, the speed keeping the
            // sign that `i` gives it; tolerance is kept as a float.
            Variables.Instance.VVSDRodDistance = Mathf.RoundToInt(Slider_backgroundSize.GetValue());
            Variables.Instance.rotationSpeed = Mathf.Sign(Variables.Instance.rotationSpeed) * Mathf.RoundToInt(Slider_scrollSpeed.GetValue());
            Variables.Instance.headAngleTolerance = Slider_tolerence.GetValue();

            if (Variables.Instance.modeInclinaison && Mathf.Abs(subjectiveVerticalRotation.GetHeadAngle() - subjectiveVerticalRotation.GetWantedHeadRotation()) > (Variables.Instance.headAngleTolerance / 2.0F))
            {
                panel_TiltError.SetActive(true);
                panel_TiltError_head.SetActive(true);
                // A head angle above the target selects the left warning text and image.
                bool left = subjectiveVerticalRotation.GetHeadAngle() > subjectiveVerticalRotation.GetWantedHeadRotation();
                text_TiltError_Left.SetActive(left);
                text_TiltError_Right.SetActive(!left);

                Image_TiltError_Left.SetActive(left);
                Image_TiltError_Right.SetActive(!left);
            }
            else
            {
                panel_TiltError.SetActive(false);
                panel_TiltError_head.SetActive(false);
            }
            // Both images share one sprite chosen by Variables.imageIndex.
            Image_Vertical.sprite = Image_Horizontal.sprite = subjectiveVerticalRotation.rodImages[Variables.Instance.imageIndex];
        }
    }

    /// <summary>
    /// C# % keeps the sign, so 350 becomes -10 and 180 becomes -180; values from GetRodAngle and
    /// GetHeadAngle are already in (-180, 180], so only 180 changes.
    /// </summary>
    float ParseAngle(float angle)
    {
        angle = angle % 360;
        if (angle < 180)
            return angle;
        return angle - 360;
    }

    string AngleToString(float angle, string format = "F1")
    {
        return ParseAngle(angle).ToString(format);
    }

    /// <summary>
    /// Colors the text red when its magnitude exceeds acceptableDelta and green otherwise, using
    /// Unity rich-text color tags.
    /// </summary>
    string ColoredAngleToString(float angle, float acceptableDelta = 2.0F, string format = "F1")
    {
        if (Mathf.Abs(ParseAngle(angle)) > acceptableDelta)
            return "<color=#ff0000>" + AngleToString(angle, format) + "</color>";
        return "<color=#00ff00>" + AngleToString(angle, format) + "</color>";
    }

    /// <summary>
    /// Same check, but measured from baseValue.
    /// </summary>
    string ColoredAngleToString(float angle, float baseValue, float acceptableDelta = 2.0F, string format = "F1")
    {
        if (Mathf.Abs(ParseAngle(angle) - baseValue) > acceptableDelta)
            return "<color=#ff0000>" + AngleToString(angle, format) + "</color>";
        return "<color=#00ff00>" + AngleToString(angle, format) + "</color>";
    }

    /// <summary>
    /// Sets the flag that SubjectiveVerticalRotation reads each frame to parent the rod objects to
    /// the camera.
    /// </summary>
    public void ChangeAsservissement(bool value)
    {
        Variables.Instance.asservissement = value;
    }

    public void QuitButtonPressed()
    {
        Debug.Log("Quit button pressed");
        // Goes through CloseApplication so results and parameters are sent before quitting.
        subjectiveVerticalRotation.CloseApplication();
    }
}
