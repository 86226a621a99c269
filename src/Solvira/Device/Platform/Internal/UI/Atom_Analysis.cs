/*
 * Shows either a start or a stop button for analysis recording, depending on whether
 * Analysis_Manager reports Recording. While recording, it also blinks a feedback object.
 */
using Solvira.Device.Platform.Internal.Analysis;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal;



namespace Solvira.Device.Platform.Internal.UI
{
    public class Atom_Analysis : MonoBehaviour
    {
        public Button StartButton;
        public Button StopButton;
        public GameObject RecordingFeedback;
        // Start is called before the first frame update
        void Start()
        {
            // Replacing the event drops any listeners assigned in the inspector, leaving only the
            // call to Analysis_Manager.
            StartButton.onClick = new Button.ButtonClickedEvent();
            StartButton.onClick.AddListener(delegate () { StartRecording(); });

            StopButton.onClick = new Button.ButtonClickedEvent();
            StopButton.onClick.AddListener(delegate () { StopRecording(); });
           
            // Called once here so the buttons show the correct state before the first frame.
            Update();
        }

        // Update is called once per frame
        void Update()
        {
           
            StartButton.gameObject.SetActive(Analysis_Manager.GetState() != Analysis_Manager.State.Recording);
            StopButton.gameObject.SetActive(Analysis_Manager.GetState() == Analysis_Manager.State.Recording);
            // Time.time % 2 > 0.5 keeps the feedback visible for 1.5 s out of every 2 s. For
            // example, at 10.3 s it is hidden and at 11.2 s it is shown.
            RecordingFeedback.SetActive(StopButton.gameObject.activeSelf && Time.time % 2 > 0.5);
        }
        public void StartRecording()
        {
            Analysis_Manager.StartRecording();
        }
        public void StopRecording()
        {
            Analysis_Manager.StopRecording();
        }
    }
}
