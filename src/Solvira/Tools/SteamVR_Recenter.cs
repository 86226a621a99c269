/*
 * Moves and turns the camera rig so the headset sits at a base position and faces a base
 * direction. The base comes from overrideBaseTransform if set, then from the rig's parent when the
 * project setting asks for it, and otherwise from the configured position and Euler rotation.
 * Recenter runs once by itself on the first frame the main camera's local position is no longer
 * zero. After that it runs whenever the recenter key or joystick button 7 is pressed, or when the
 * communication OnRecenter event fires.
 */
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.Events;
namespace Solvira.Tools
{
    public class SteamVR_Recenter : Singleton<SteamVR_Recenter>
    {
        Camera MainCamera => _mainCamera ??= Camera.main;
        Transform CameraRig => _cameraRig ??= transform;

        KeyCode RecenterKey => Projects.GetProject().PackageData.recenter_KeyCode;

        Vector3 BasePosition
        {
            get
            {
                if (overrideBaseTransform != null)
                    return overrideBaseTransform.position;

                if (Projects.GetProject().PackageData.recenter_FromParentTransform)
                    return transform.parent?.position ?? Vector3.zero;

                return Projects.GetProject().PackageData.recenter_BasePosition;
            }
        }

        Vector3 BaseForward
        {
            get
            {
                if (overrideBaseTransform != null)
                    return overrideBaseTransform.forward;

                if (Projects.GetProject().PackageData.recenter_FromParentTransform)
                    return transform.parent?.forward ?? Vector3.forward;

                return Quaternion.Euler(Projects.GetProject().PackageData.recenter_BaseRotation) * Vector3.forward;
            }
        }

        public static float CurrentRecenteredHeight { get; private set; }
        private Camera _mainCamera;
        private Transform _cameraRig;
        private bool _initialized;

        internal Transform overrideBaseTransform = null;

        void Start()
        {
            Solvira.PatientManager.Communication.OnRecenter.AddListener(Recenter);
        }

        void Update()
        {
            if (!_initialized)
            {
                if (MainCamera.transform.localPosition != Vector3.zero)
                {
                    _initialized = true;
                    Recenter();
                }

            }

            if (Input.GetKeyDown(RecenterKey) || Input.GetKeyDown("joystick button 7"))
                Recenter();
        }
        public void Recenter()
        {
            if (MainCamera == null) { Debug.LogError("[Recenter] Can't find main camera"); return; }
            if (CameraRig == null) { Debug.LogError("[Recenter] Can't find camera rig"); return; }


            // Set camera pos + rot
            float newAngleDiff = Vector2.SignedAngle(
                new Vector2(MainCamera.transform.forward.x, MainCamera.transform.forward.z),
                new Vector2(BaseForward.x, BaseForward.z));

            CameraRig.localEulerAngles = new Vector3(0, CameraRig.localEulerAngles.y - newAngleDiff, 0);

            // Computed after the rotation, so the camera's offset from the rig already includes
            // the new yaw. Subtracting that offset from the base point places the camera on it.
            Vector3 newRigPosition = BasePosition - (MainCamera.transform.position - CameraRig.position);
            // In screen mode the rig's height is fixed to ScreenMode.CameraHeight instead of
            // following the base.
            CameraRig.position = new Vector3(
                newRigPosition.x,
                ScreenMode.ScreenModeEnabled ? ScreenMode.CameraHeight : newRigPosition.y,
                newRigPosition.z);

            CurrentRecenteredHeight = MainCamera.transform.position.y;
        }
    }
}
