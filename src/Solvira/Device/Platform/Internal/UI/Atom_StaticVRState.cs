/*
 * Shows one of four status objects based on StaticVR_Manager's state each frame. A retry button is
 * offered only when the force plate is optional.
 */
using Solvira.Device.Platform.Internal.StaticVR;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform.Internal;

namespace Solvira.Device.Platform.Internal.UI
{
    public class Atom_StaticVRState : MonoBehaviour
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
            Connected.SetActive(StaticVR_Manager.GetState() == State.Running);
            // ConnectionLost uses the same indicator as searching.
            Searching.SetActive(StaticVR_Manager.GetState() == State.Searching || StaticVR_Manager.GetState() == State.ConnectionLost);
            Initialization.SetActive(StaticVR_Manager.GetState() == State.Initialization);

            // Fallback for any other state, including Off and Disabled; the manager reports
            // Disabled when no device is selected.
            Disconnected.SetActive(!Connected.activeSelf && !Searching.activeSelf && !Initialization.activeSelf);

            // The retry button appears only when usage is Optionnal.
            RetryButton.gameObject.SetActive(PersistentSingleton<StaticVR_Manager>.Instance.usage == Usage.Optionnal);
        }

        public void RestartResearch()
        {
            // Logs the press, then calls StaticVR_Manager.RestartResearch, which re-activates only
            // from Disconnected or Off.
            Debug.Log("Restart research pressed");
            StaticVR_Manager.RestartResearch();
        }
    }
}
