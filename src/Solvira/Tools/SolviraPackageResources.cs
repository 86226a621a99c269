/*
 * A ScriptableObject asset, created from the Solvira/Resources menu, that holds the templates
 * SolviraPackage instantiates when a scene lacks a manager, tool or panel. Instance loads the
 * asset from a Resources folder the first time it is read and keeps it in a static field.
 */
using UnityEngine;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Tracker;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Solvira.Tools.LicenseManager.QLM;
using Solvira.Utility;

namespace Solvira.Tools
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "SolviraResources", menuName = "Solvira/Resources", order = 1)]
    public class SolviraPackageResources : ScriptableObject
    {
        private static SolviraPackageResources instance;

        public static string resourcesFilePath => "Solvira";

        public static SolviraPackageResources Instance
        {
            get
            {
                // This uses Unity's object truth test, so a destroyed asset counts as missing too.
                // If the load returns null, the next read tries again.
                if (!instance)
                {
                    // Loads "Solvira/SolviraResources" from a Resources folder and returns null if
                    // no such asset exists there.
                    instance = Resources.Load<SolviraPackageResources>($"{resourcesFilePath}/SolviraResources");
                }
                return instance;
            }
        }

        /// <summary>
        /// Most templates are typed by their main component so FindOrCreate can search the scene
        /// for that type before instantiating. The platform panel is a plain GameObject instead.
        /// </summary>
        [Header("Devices")]
        public LicenseManager.QLM.LicenseManager template_LicenseManager;
        public TrackerManager template_TrackerManager;
        public StaticVR_Manager template_PlatformManager;
        public GameObject template_PlatformPanel;
        public InGameConsole template_InGameConsole;
        public ShortcutsPanel template_ShortcutsPanel;
        public ScreenMode template_ScreenMode;
        public FPSCounterPanel template_FPSPanel;

        [Header("Others")]
        public UnityEngine.EventSystems.StandaloneInputModule template_EventSystem;
    }
}
