/*
 * Shows one of four status objects based on MotionVR_Manager's state each frame. A retry button is
 * offered only when the device is optional.
 */
using Solvira.Device.Platform.Internal.MotionVR;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal;

namespace Solvira.Device.Platform.Internal.UI
{
    public class Atom_MotionVRState : MonoBehaviour
    {
        public GameObject Connected;
        public GameObject Searching;
        public GameObject Disconnected;
        public GameObject Initialization;

        public Button RetryButton;

        // Start is called before the first frame update
        void Start()
        {
            RetryButton.onClick.RemoveAllListeners();
            RetryButton.onClick.AddListener(delegate () { RestartResearch(); });
            Update();
        }

        // Update is called once per frame
        void Update()
        {
            Connected.SetActive(MotionVR_Manager.GetState() == State.Running);
            // ConnectionLost uses the same indicator as searching.
            Searching.SetActive(MotionVR_Manager.GetState() == State.Searching || MotionVR_Manager.GetState() == State.ConnectionLost);
            Initialization.SetActive(MotionVR_Manager.GetState() == State.Initialization);

            // Fallback for any other state, such as Off or Disabled.
            Disconnected.SetActive(!Connected.activeSelf && !Searching.activeSelf && !Initialization.activeSelf);

            // The retry button appears only when usage is Optionnal, and it calls
            // MotionVR_Manager.RestartResearch.
            RetryButton.gameObject.SetActive(PersistentSingleton<MotionVR_Manager>.Instance.usage == Usage.Optionnal);
        }

        public void RestartResearch()
        {
            MotionVR_Manager.RestartResearch();
        }
    }
}
