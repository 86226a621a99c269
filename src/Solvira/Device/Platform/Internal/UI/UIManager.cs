using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.PatientManager.Settings;
using Solvira.Tools;

namespace Solvira.Device.Platform.Internal.UI
{
    /// <summary>
    /// Slides the operator panel in and out and shows each device block only when that device is in
    /// use.
    /// </summary>
    public class UIManager : MonoBehaviour
    {
        /// <summary>
        /// Main panel that appear on the right of the screen and allow other SubPanel to appear
        /// </summary>
        public GameObject MainPanel;

        /// <summary>
        /// Panel that appear at the right of the main panel after clicking on it
        /// </summary>
        public GameObject SubPanel;

        /// <summary>
        /// DIsplayed only if StaticVR is used
        /// </summary>
        public GameObject StaticVRBlock;
        /// <summary>
        /// DIsplayed only if MotionVR is used
        /// </summary>
        public GameObject MotionVRBlock;
        /// <summary>
        /// DIsplayed only if MotionVRPlus is used
        /// </summary>
        public GameObject MotionVRPlusBlock;
        /// <summary>
        /// Displayed only if a platform is used and StaticVR is ready
        /// </summary>
        public GameObject AnalysisBlock;

        /// <summary>
        /// DIsplayed only if StaticVR is used
        /// </summary>
        public GameObject SubPanel_StaticVRBlock;
        /// <summary>
        /// DIsplayed only if MotionVR is used
        /// </summary>
        public GameObject SubPanel_MotionVRBlock;
        /// <summary>
        /// Displayed only if a platform sub block and the analysis block are displayed
        /// </summary>
        public GameObject SubPanel_AnalysisBlock;

        /// <summary>
        /// The main button that control all
        /// </summary>
        public Button OpenCloseButton;
        /// <summary>
        /// Indiquate if the panel is  opened or closed
        /// </summary>
        public RectTransform ButtonArrowImage;
        RectTransform mainPanelRectTransform;

        public bool isOpened;
        Coroutine _moving;

        public bool ShowMainPanel
        {
            get
            {
                // Read every frame from the project data, so toggling the flag takes effect at
                // once.
                return Tools.Projects.GetProject().PackageData.platforms_AllowMainPanel;
            }
        }

        public bool ShowSubPanel
        {
            get
            {
                return Tools.Projects.GetProject().PackageData.platforms_AllowSubPanel;
            }
        }

        // Start is called before the first frame update
        void Start()
        {
            OpenCloseButton.onClick = new Button.ButtonClickedEvent();
            OpenCloseButton.onClick.AddListener(() =>
            {
                TriggerOpenClose();
            });

            mainPanelRectTransform = MainPanel.GetComponent<RectTransform>();
            // 512 is the closed offset and must match the lerp bounds in _TriggerOpenClose.
            mainPanelRectTransform.anchoredPosition = new Vector2(isOpened ? 0 : 512, 0);
            ButtonArrowImage.localEulerAngles = new Vector3(0, 0, isOpened ? 0 : 180);
            Update();
        }

        void TriggerOpenClose()
        {
            // Clicks during an animation are ignored, so isOpened can't flip mid-slide.
            if (_moving == null)
                _moving = StartCoroutine(_TriggerOpenClose());
        }

        IEnumerator _TriggerOpenClose()
        {
            float time = 0f;
            float duration = .2f;


            // The arrow turns at the start of the slide, before isOpened is flipped, so it shows
            // the target state.
            ButtonArrowImage.localEulerAngles = new Vector3(0, 0, !isOpened ? 0 : 180);
            while (time < duration)
            {
                time += Time.deltaTime;
                // It can overshoot 1 on the last frame; Mathf.Lerp clamps it, so the panel ends
                // exactly at 0 or 512.
                float progress = time / duration;
                if (isOpened)
                {
                    mainPanelRectTransform.anchoredPosition = new Vector2(Mathf.Lerp(0, 512f, progress), 0);

                }
                else
                {
                    mainPanelRectTransform.anchoredPosition = new Vector2(Mathf.Lerp(512f, 0, progress), 0);

                }
                yield return new WaitForEndOfFrame();
            }
            // isOpened only flips after the slide completes, so the branches above use the state
            // before the click.
            isOpened = !isOpened;
            _moving = null;

        }

        // Update is called once per frame
        void Update()
        {


            bool noForcePlateDevice = Solvira.PatientManager.Settings.DeviceSettings.GetForcePlateDevice() == ForcePlateDevice.NONE;
            bool staticVR_NotNone = StaticVR_Manager.Instance.usage != Usage.None;
            bool isFound_StaticVR = StaticVR_Manager.IsFound();

            bool noDynamicPlatformDevice = Solvira.PatientManager.Settings.DeviceSettings.GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE;
            bool motionVR_NotNone = MotionVR_Manager.Instance.usage != Usage.None;
            bool isFound_MotionVR = MotionVR_Manager.IsFound();

            bool motionVRPlus_NotNone = MotionVRPlus_Manager.Instance.usage != Usage.None;



            bool staticVR_State = staticVR_NotNone;
            // Sub-blocks additionally require a configured device and a found connection, while
            // main blocks only need the device to be in use.
            bool subPanel_staticVR_State = !noForcePlateDevice && staticVR_NotNone && isFound_StaticVR;

            bool motionVR_State = motionVR_NotNone;
            bool subPanel_dynamicVR_State = !noDynamicPlatformDevice && motionVR_NotNone && isFound_MotionVR;

            bool motionVRPlus_State = motionVRPlus_NotNone;

            // Analysis needs a platform in use and a ready StaticVR, even when only MotionVR is in
            // use.
            bool analysis_State = (staticVR_State || motionVR_State) && StaticVR_Manager.IsReady();
            bool subPanel_analysis_State = (subPanel_staticVR_State || subPanel_dynamicVR_State) && analysis_State;

            if (StaticVRBlock)
                StaticVRBlock.SetActive(staticVR_State);

            if (SubPanel_StaticVRBlock)
                SubPanel_StaticVRBlock.SetActive(subPanel_staticVR_State);

            if (MotionVRBlock)
                MotionVRBlock.SetActive(motionVR_State);

            if (SubPanel_MotionVRBlock)
                SubPanel_MotionVRBlock.SetActive(subPanel_dynamicVR_State);

            if (MotionVRPlusBlock)
                MotionVRPlusBlock.SetActive(motionVRPlus_State);

            if (AnalysisBlock)
                AnalysisBlock.SetActive(analysis_State);

            if (SubPanel_AnalysisBlock)
                SubPanel_AnalysisBlock.SetActive(subPanel_analysis_State);


            // Each panel is shown only if its project flag allows it and at least one of its
            // blocks is visible.
            SubPanel.SetActive(ShowSubPanel && (subPanel_staticVR_State || subPanel_dynamicVR_State || subPanel_analysis_State));
            MainPanel.SetActive(ShowMainPanel && (staticVR_State || motionVR_State || analysis_State));
        }

        public void SetEmergencyStop()
        {
            MotionVR_Manager.SetEmergencyStop();
        }

    }
}
