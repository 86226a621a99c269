/*
 * Shows one of four status objects based on MotionVRPlus_Manager's state each frame. A retry
 * button is offered only when the device is optional.
 */
using Solvira.Device.Platform.Internal.MotionVRPlus;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal;

namespace Solvira.Device.Platform.Internal.UI
{
    public class Atom_MotionVRPlusState : MonoBehaviour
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
            Connected.SetActive(MotionVRPlus_Manager.GetState() == State.Running);
            // ConnectionLost uses the same indicator as searching.
            Searching.SetActive(MotionVRPlus_Manager.GetState() == State.Searching || MotionVRPlus_Manager.GetState() == State.ConnectionLost);
            Initialization.SetActive(MotionVRPlus_Manager.GetState() == State.Initialization);

            // Disconnected is the fallback for every state not covered above, such as Off or
            // Disabled.
            Disconnected.SetActive(!Connected.activeSelf && !Searching.activeSelf && !Initialization.activeSelf);

            // The retry button appears only when usage is Optionnal, and it calls
            // MotionVRPlus_Manager.RestartResearch.
            RetryButton.gameObject.SetActive(PersistentSingleton<MotionVRPlus_Manager>.Instance.usage == Usage.Optionnal);
        }

        public void RestartResearch()
        {
            MotionVRPlus_Manager.RestartResearch();
        }
    }
}
