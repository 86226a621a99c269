/*
 * Mirrors the main camera onto a second monitor when the SCREEN_MODE GPv3 parameter exists and is
 * true. On Start, a coroutine turns XR off, activates display 1 at its native resolution and 60
 * Hz, and creates a child of the main camera. That child gets a reflection copy of each of the
 * main camera's components and renders to display 1 with no stereo eye. A static flag, set only
 * after a full setup, stops a second instance from repeating the work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.XR;
using Solvira.PatientManager;

namespace Solvira.Tools
{
    public class ScreenMode : Singleton<ScreenMode>
    {
        private static bool s_isScreenModeEnabled = false;
        /// <summary>
        /// Height of camera when in ScreenMode
        /// </summary>
        public static float CameraHeight => Projects.GetProject().PackageData.screenMode_DefaultHeight;
        /// <summary>
        /// The existence check comes first, so a project without the parameter short-circuits to
        /// false.
        /// </summary>
        public static bool ScreenModeEnabled => GPv3.ExistsAsParameter("SCREEN_MODE") && GPv3.GetValue<bool>("SCREEN_MODE");

        void Start()
        {
            if (ScreenModeEnabled)
            {
                StartCoroutine(EnableSecondScreenDisplay());
            }
        }

        static IEnumerator EnableSecondScreenDisplay()
        {
            // The flag is set only at the end, so an attempt that failed earlier (too few displays
            // or no main camera) does not block a later one.
            if (s_isScreenModeEnabled) yield break;

            // Check whether there are at least 2 monitors attached.
            if (Display.displays.Length <= 1)
            {
                SolviraPackageDebug.LogError("Can't enable second screen mode", "Not enought display detected", tags: "SecondScreenDisplay");
                yield break;
            }
            SolviraPackageDebug.Log("Screen mode activation", "", tags: "ScreenMode", beep: true);
            XRSettings.enabled = false;
            Display.displays[1].Activate(Display.displays[1].systemWidth, Display.displays[1].systemHeight, 60);

            if (Camera.main == null)
            {
                SolviraPackageDebug.LogError("Can't enable screen mode", "Can't access the main camera", tags: "ScreenMode");
                yield break;
            }

            // The holder sits under the main camera with zero offset, zero rotation and unit
            // scale, so it follows every move of the main camera.
            GameObject secondScreenCamHolder = new GameObject("[ScreenMode] SecondScreenCamera");

            // configure camera position
            secondScreenCamHolder.transform.SetParent(Camera.main.transform);
            secondScreenCamHolder.transform.localPosition = Vector3.zero;
            secondScreenCamHolder.transform.localEulerAngles = Vector3.zero;
            secondScreenCamHolder.transform.localScale = Vector3.one;

            // duplicate all of the main camera components
            DuplicateAllComponents(Camera.main.gameObject, secondScreenCamHolder);

            // stop the main camera from taking audio
            AudioListener audioListener = Camera.main.GetComponent<AudioListener>();
            // The holder received a copy of this AudioListener, so the original is turned off and
            // the copy is left as the listener.
            if (audioListener)
                audioListener.enabled = false;

            // set as destination display
            Camera cam = secondScreenCamHolder.GetComponent<Camera>();

            // default to second monitor
            cam.targetDisplay = 1;
            // The copy inherited the main camera's stereo setting through the property copy; None
            // makes it render as an ordinary mono camera.
            cam.stereoTargetEye = StereoTargetEyeMask.None;

            // vSync is switched off because Unity ignores targetFrameRate while vSyncCount is
            // nonzero.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 90;

            s_isScreenModeEnabled = true;
            yield break;
        }
        static void DuplicateAllComponents(GameObject source, GameObject destination)
        {
            var components = source.GetComponents<Component>();
            foreach (var component in components)
            {
                // Transform is skipped because the destination already has one and AddComponent
                // cannot add a second.
                if (component.GetType() == typeof(Transform))
                    continue;

                CopyComponent(component, destination);
            }
        }
        static T CopyComponent<T>(T component, GameObject destination)
            where T : Component
        {
            var type = component.GetType();
            var copy = destination.AddComponent(type);
            // Properties that refer to the owning object or its scene are left alone. Any property
            // whose get or set throws, such as a read-only one, is skipped silently by the catch
            // below.
            var fields = new List<string>() { "name", "transform", "gameObject", "rigidbody", "camera", "scene" };
            var type_properties = type.GetProperties();

            foreach (var property in type_properties)
            {
                try
                {
                    if (fields.Contains(property.Name))
                    {
                        continue;
                    }
                    property.SetValue(copy, property.GetValue(component));
                }
                catch (Exception)
                {
                }
            }
            return copy as T;
        }
    }
}
