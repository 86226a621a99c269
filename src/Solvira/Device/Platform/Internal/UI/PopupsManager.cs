/*
 * Shows and hides device warning popups every frame from the StaticVR and MotionVR managers'
 * states. Its button handlers pass tare and emergency height commands to those managers. Each
 * popup field is optional: Start hides the assigned ones, and Update skips any left unassigned.
 * WeightLabel has no such check and is written whenever the tare condition holds.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Solvira.Device.Platform.Internal.Analysis;
using Solvira.Device.Platform.Internal.StaticVR;
using UnityEngine.SceneManagement;
using Solvira.Device.Platform;
using Solvira.PatientManager;
using SFB;

namespace Solvira.Device.Platform.Internal.UI
{
    public class PopupsManager : MonoBehaviour
    {
        public GameObject TareIssue;
        public GameObject ConnectionIssueStaticVR;
        public GameObject ConnectionIssueMotionVR;
        public GameObject ConnectionIssueMotionVRPlus;
        public GameObject EmergencyStop;
        public GameObject MovetoRestPosition;
        public GameObject MovetoParkPosition;

        public Text WeightLabel;

        // Start is called before the first frame update
        void Start()
        {

            if (TareIssue) TareIssue.SetActive(false);
            if (ConnectionIssueStaticVR) ConnectionIssueStaticVR.SetActive(false);
            if (ConnectionIssueMotionVR) ConnectionIssueMotionVR.SetActive(false);
            if (ConnectionIssueMotionVRPlus) ConnectionIssueMotionVRPlus.SetActive(false);
            if (EmergencyStop) EmergencyStop.SetActive(false);
            if (MovetoRestPosition) MovetoRestPosition.SetActive(false);
            if (MovetoParkPosition) MovetoParkPosition.SetActive(false);
        }

        // Update is called once per frame
        void Update()
        {

            // The label is refreshed under the same condition that shows the tare popup, so the
            // popup displays the weight judged inconsistent.
            if (StaticVR_Manager.GetState() == Device.Platform.State.Running && StaticVR_Manager.InconsistantWeight())
                WeightLabel.text = StaticVR_Manager.GetWeight().ToString("F2") + " kg";

            if (TareIssue)
                TareIssue.SetActive(StaticVR_Manager.GetState() == Device.Platform.State.Running && StaticVR_Manager.InconsistantWeight());

            // Only a needed device that is not found raises a connection popup; an optional
            // missing device raises none.
            if (ConnectionIssueStaticVR)
                ConnectionIssueStaticVR.SetActive(StaticVR_Manager.Instance.usage == Usage.Needed && !StaticVR_Manager.IsFound());

            // Connection popups are prioritised: StaticVR first, then MotionVR, then MotionVRPlus,
            // so at most one shows at a time; an unassigned popup gives way to the next.
            if (ConnectionIssueMotionVR)
                ConnectionIssueMotionVR.SetActive(MotionVR_Manager.Instance.usage == Usage.Needed && !MotionVR_Manager.IsFound() && !(ConnectionIssueStaticVR && ConnectionIssueStaticVR.activeSelf));

            if (ConnectionIssueMotionVRPlus)
                ConnectionIssueMotionVRPlus.SetActive(MotionVRPlus_Manager.Instance.usage == Usage.Needed && !MotionVRPlus_Manager.IsFound() && !(ConnectionIssueStaticVR && ConnectionIssueStaticVR.activeSelf) && !(ConnectionIssueMotionVR && ConnectionIssueMotionVR.activeSelf));

            // The emergency popup follows MotionVR's emergency-stop state directly and ignores the
            // connection popups.
            if (EmergencyStop)
                EmergencyStop.SetActive(MotionVR_Manager.IsEmergencyStop());

            // The park popup appears only during a MotionVR shutdown while the device is still
            // found.
            if (MovetoParkPosition)
                MovetoParkPosition.SetActive(MotionVR_Manager.IsShutdownInProgress() && MotionVR_Manager.IsFound());

            // Shown while MotionVR moves to its rest position, during its initialization.
            if (MovetoRestPosition)
                MovetoRestPosition.SetActive(MotionVR_Manager.IsInitializationInProgress() && MotionVR_Manager.IsFound());
        }

        public void Tare()
        {
            // A tare request is ignored unless StaticVR is running.
            if (StaticVR_Manager.GetState() == Device.Platform.State.Running)
            {
                StaticVR_Manager.Tare();
            }
        }

        public void EmergencyMovement_Up()
        {
            // The Up and Down handlers differ only in the height value they pass: 1 here and 0 in
            // EmergencyMovement_Down.
            MotionVR_Manager.ForceHeightInEmergency(1f);
        }

        public void EmergencyMovement_Down()
        {
            MotionVR_Manager.ForceHeightInEmergency(0f);
        }
    }
}
