/*
 * Each frame, turns UI pivots about their Z axis to mirror the head, rod and wanted head angles
 * held by subjectiveVerticalRotation, plus a tolerance wedge.
 */
using UnityEngine;
using UnityEngine.UI;

public class AnglesFeedBack : MonoBehaviour
{
    public SubjectiveVerticalRotation subjectiveVerticalRotation;

    public RectTransform pivotHead;
    public RectTransform pivotInclinaison;
    public RectTransform pivotRod;

    public RectTransform headAreaTransfrom;
    public Image headAreaImage;


    void Start()
    {
        // Calls Update once so the pivots are placed as soon as the component starts.
        Update();
    }

    // Update is called once per frame
    void Update()
    {
        pivotHead.localEulerAngles = -Vector3.forward * subjectiveVerticalRotation.GetHeadAngle();
        // Outside HORIZONTAL mode the rod gets 90 degrees added, so a rod angle of 10 shows at -10
        // + 90 = 80.
        pivotRod.localEulerAngles = Vector3.forward * (-subjectiveVerticalRotation.GetRodAngle() + (Variables.Instance.currentMode == Variables.Modes.HORIZONTAL ? 0 : 90));
        pivotInclinaison.localEulerAngles = -Vector3.forward * subjectiveVerticalRotation.GetWantedHeadRotation();
        headAreaTransfrom.localEulerAngles = -Vector3.forward * (subjectiveVerticalRotation.GetWantedHeadRotation() + subjectiveVerticalRotation.GetTolerance()/2f);
        // The wedge starts half the tolerance past the wanted tilt and fills tolerance/360 of a
        // turn; it is hidden when modeInclinaison is off.
        headAreaImage.fillAmount = Variables.Instance.modeInclinaison ? subjectiveVerticalRotation.GetTolerance() / 360f : 0;
    }
}
