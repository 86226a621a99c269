using PopupComponent;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal.StaticVR;

namespace Solvira.Device.Platform.Internal.UI
{
    /// <summary>
    /// Manages the state of StaticVR_Manager
    /// </summary>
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
            // Existing listeners are removed first so the retry action isn't added twice.
            RetryButton.onClick.RemoveAllListeners();
            RetryButton.onClick.AddListener(() => { RestartResearch(); });

            Update();
        }

        // Update is called once per frame
        void Update()
        {

            Connected.SetActive(StaticVR_Manager.GetState() == State.Running);
            // A lost connection is shown as Searching, because the manager keeps looking.
            Searching.SetActive(StaticVR_Manager.GetState() == State.Searching || StaticVR_Manager.GetState() == State.ConnectionLost);
            Initialization.SetActive(StaticVR_Manager.GetState() == State.Initialization);
            // Disconnected is the fallback for every other state and must be evaluated after the
            // three flags above.
            Disconnected.SetActive(!Connected.activeSelf && !Searching.activeSelf && !Initialization.activeSelf);


            // Retry is only offered when the plate is optional.
            RetryButton.gameObject.SetActive(StaticVR_Manager.Instance.usage == Device.Platform.Usage.Optionnal);
        }


        #region Publics


        public void RestartResearch()
        {
            Debug.Log("Restart research pressed");
            StaticVR_Manager.RestartResearch();
        }

        #endregion
    }
}
