/*
 * Covers the start button with a blocker while MotionVR is not ready. Start copies the button's
 * anchors, position and size onto the blocker's RectTransform. Each Update then shows the
 * blocker's first child and hides the button, or the reverse, depending on MotionVR's usage and
 * state.
 */
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal.StaticVR;

namespace Solvira.Device.Platform.Internal.UI
{
    public class StartButtonBlocker : MonoBehaviour
    {

        public GameObject startButton;

        // Start is called before the first frame update
        void Start()
        {
            if (startButton)
            {
                // Copying these four values only overlays the button when the blocker and the
                // button share the same parent layout.
                RectTransform blocker = base.gameObject.GetComponent<RectTransform>();
                RectTransform starter = startButton.GetComponent<RectTransform>();

                blocker.anchorMin = starter.anchorMin;
                blocker.anchorMax = starter.anchorMax;
                blocker.anchoredPosition = starter.anchoredPosition;
                blocker.sizeDelta = starter.sizeDelta;
            }

            // Calling Update here sets the visibility before the first frame.
            Update();
        }

        // Update is called once per frame
        void Update()
        {
            // A needed MotionVR must be running; an optional one only blocks during its
            // initialization.
            bool startAllowed = MotionVR_Manager.Instance.usage == Usage.None
                || (MotionVR_Manager.Instance.usage == Usage.Needed && MotionVR_Manager.GetState() == Device.Platform.State.Running)
                || (MotionVR_Manager.Instance.usage != Usage.Needed && MotionVR_Manager.GetState() != Device.Platform.State.Initialization);

            // The blocker needs at least one child. For example, a needed MotionVR still in
            // Initialization blocks start, so the child shows and the button hides.
            transform.GetChild(0).gameObject.SetActive(!startAllowed);

            if (startButton)
                startButton.SetActive(startAllowed);
        }
    }
}
