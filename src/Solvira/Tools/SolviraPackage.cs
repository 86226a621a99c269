/*
 * Bootstraps the Solvira runtime once the first scene has loaded. OnGameLoaded reads the current
 * project, detects a debug flag on the command line, loads the settings files and communication,
 * then makes sure each manager, tool and UI object the project settings ask for exists in the
 * scene. Each import goes through FindOrCreate or FindOrAdd. These reuse an object of the
 * component type already in the scene, or else instantiate a template from SolviraPackageResources
 * or add a new component, and rename what they create. Log lines are grouped under pushed and
 * popped headers.
 */
using System;
using System.Linq;
using UnityEngine;
using Solvira.Device.Platform.Internal.UI;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Solvira.Tools.LicenseManager.QLM;
using Solvira.Utility;
using Solvira.Device.Platform;

namespace Solvira.Tools
{
    public static class SolviraPackage
    {
        /// <summary>
        /// Set by OnGameLoaded when any command-line argument is "debug" in any letter case, or is
        /// exactly "-d".
        /// </summary>
        public static bool s_debugMode = false;

        public enum Info
        {
            Found, Created, Added
        }

        /// <summary>
        /// With no arguments this attribute runs the method after the first scene has loaded, so
        /// the Find helpers can see that scene's objects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void OnGameLoaded()
        {
            SolviraPackageDebug.PushHeader("Initialization");

            Project currentProject = Projects.GetProject();
            // With no project nothing below runs, so no settings are loaded and no manager or tool
            // is created.
            if (currentProject == null)
            {
                SolviraPackageDebug.LogError("No project found !", "Please select or define or project in Solvira/Package settings window");
                return;
            }
            SolviraPackageDebug.Log($"Project started", $" - Name : {currentProject.BuildData.applicationName}\n - Version : {currentProject.BuildData.Version}");

            // check if application is in debug mode
            s_debugMode = Environment.GetCommandLineArgs().ToList().Any(x => x.ToLower() == "debug" || x == "-d");

            if (s_debugMode)
            {
                SolviraPackageDebug.Log("Software started on debug mode !", "");
            }

            // load gpv3 files
            SolviraPackageDebug.PushHeader("GPv3");
            // These are loaded before the imports because ImportScreenMode asks GPv3 whether
            // SCREEN_MODE exists.
            CommonSettings.LoadFromFile();
            LocalSettings.LoadFromFile();
            DeviceSettings.LoadFromFile();
            Solvira.PatientManager.Communication.Initialize();
            SolviraPackageDebug.PopHeader();

            // The license manager comes first. Its component checks the library file and the keys
            // in Start and can quit the application.
            ImportLicenseManager();
            ImportDevices();
            ImportTools();

            // Any StandaloneInputModule already in the scene counts as the event system; otherwise
            // the template is instantiated at the root.
            FindOrCreate(Resources.template_EventSystem, null, out var info);
            SolviraPackageDebug.Log("Added EventSystem", $"{(info == Info.Found ? "Found" : "Created")}");

            SolviraPackageDebug.PopHeader();
        }

        /// <summary>
        /// Every template below is read through this property, so the SolviraResources asset has to
        /// be present for any import to work.
        /// </summary>
        public static SolviraPackageResources Resources => SolviraPackageResources.Instance;


        #region Importation
        private static void ImportLicenseManager()
        {
            Project currentProject = Projects.GetProject();
            // The manager is skipped only when the Solvira key is off and the other key's ID is
            // negative. For example, useSolviraLicenseKey false with ID 0 still creates it.
            if (currentProject.licenseData.otherLicenseKey.ID < 0 && !currentProject.licenseData.useSolviraLicenseKey)
            {
                SolviraPackageDebug.LogWarning("LicenseManager not created", "Disabled in project settings");
                return;
            }
            FindOrCreate(Resources.template_LicenseManager, null, out var info);
            SolviraPackageDebug.Log("Added LicenseManager", $"{(info == Info.Found ? "Found" : "Created")}");
        }
        private static void ImportDevices()
        {
            Project currentProject = Projects.GetProject();
            // The local functions below capture currentProject, and the calls run in the order
            // listed: tracker, then platform, then console.
            ImportTrackerManager();
            ImportPlatformManager();
            ImportInGameConsole();

            void ImportInGameConsole()
            {
                FindOrCreate(Resources.template_InGameConsole, null, out var info);
                SolviraPackageDebug.Log("Added InGameConsole", $"{(info == Info.Found ? "Found" : "Created")}");
            }
            void ImportTrackerManager()
            {
                if (currentProject.PackageData.tracker_enabled)
                {
                    FindOrCreate(Resources.template_TrackerManager, null, out var info);
                    SolviraPackageDebug.Log("Added TrackerManager", $"{(info == Info.Found ? "Found" : "Created")}");
                }
            }
            void ImportPlatformManager()
            {
                // Any one of the three platform usages being something other than Disabled is
                // enough to bring in the platform manager.
                if (
                    currentProject.PackageData.staticVR_usage != Usage.Disabled ||
                    currentProject.PackageData.motionVR_usage != Usage.Disabled ||
                    currentProject.PackageData.motionVRplus_usage != Usage.Disabled
                )
                {
                    FindOrCreate(Resources.template_PlatformManager, null, out var info);
                    SolviraPackageDebug.Log("Added PlatformManager", $"{(info == Info.Found ? "Found" : "Created")}");

                    if (currentProject.PackageData.platforms_AllowMainPanel || currentProject.PackageData.platforms_AllowSubPanel)
                    {
                        // An existing UIManager's object is taken as the platform canvas, so the
                        // panel template is instantiated only when none exists. The return below
                        // leaves ImportPlatformManager only, not ImportDevices.
                        var platformCanvas = GameObject.FindObjectOfType<UIManager>()?.gameObject;

                        if (platformCanvas)
                        {
                            SolviraPackageDebug.Log("Added Platform canvas", "Found");
                            return;
                        }

                        // The canvas is a plain GameObject template, so it is instantiated
                        // directly and renamed by hand instead of going through FindOrCreate.
                        platformCanvas = GameObject.Instantiate(Resources.template_PlatformPanel, null);
                        GeneratedObjectFormatting(platformCanvas);
                        SolviraPackageDebug.Log("Added Platform canvas", "Created");
                    }
                }
            }
        }
        private static void ImportTools()
        {
            Project currentProject = Projects.GetProject();
            ImportSteamVRRecenterTool();
            ImportShortcutTool();
            ImportScreenMode();
            ImportFPSTool();
            ImportQuitManager();

            void ImportSteamVRRecenterTool()
            {
                // The recenter tool has no template. It is added as a component on the main
                // camera's parent.
                if (GameObject.FindObjectOfType<SteamVR_Recenter>() == null)
                {
                    // The null-conditional chain gives null when there is no main camera or when
                    // the camera has no parent.
                    var cameraRig = Camera.main?.transform?.parent?.gameObject;
                    if (cameraRig == null)
                    {
                        SolviraPackageDebug.LogWarning("Can't add SteamVR recenter tool", "Can't find main camera");
                        return;
                    }
                    cameraRig.AddComponent<SteamVR_Recenter>();
                    SolviraPackageDebug.Log("Added SteamVR recenter tool", "Created");
                }
                else
                {
                    SolviraPackageDebug.Log("Added SteamVR recenter tool", "Found");
                }

            }
            void ImportShortcutTool()
            {
                // Both the setting and a non-empty sprite list are required, matching
                // ShortcutsPanel, which builds nothing when the list is empty.
                if (currentProject.PackageData.shortcuts_displayShortcutPanel && currentProject.PackageData.shortcuts_sprites.Count > 0)
                {
                    FindOrCreate(Resources.template_ShortcutsPanel, null, out var info);
                    SolviraPackageDebug.Log("Added shortcut panel", $"{(info == Info.Found ? "Found" : "Created")}");
                }
            }
            void ImportScreenMode()
            {
                if (currentProject.PackageData.screenMode_AllowScreeenMode)
                {
                    const string paramName = "SCREEN_MODE";

                    // Without this parameter ScreenMode.ScreenModeEnabled could never be true, so
                    // the tool would do nothing.
                    if (!GPv3.ExistsAsParameter(paramName))
                    {
                        SolviraPackageDebug.LogWarning("Can't add screen mode tool", $"The {paramName} parameter doens't exists.");
                        return;
                    }

                    // The bracket prefix makes the created object appear as "[Solvira - Tool]
                    // ScreenMode".
                    FindOrAdd<ScreenMode>($"[Tool] ScreenMode", out var info);
                    SolviraPackageDebug.Log("Added screen mode tool", $"{(info == Info.Found ? "Found" : "Created")}");
                }
            }
            void ImportFPSTool()
            {
                if (currentProject.PackageData.FPSPanel_AllowPanelDisplay)
                {
                    FindOrCreate(Resources.template_FPSPanel, null, out var info);
                    SolviraPackageDebug.Log("Added FPS panel", $"{(info == Info.Found ? "Found" : "Created")}");
                }
            }
            void ImportQuitManager()
            {
                if (currentProject.PackageData.limitedSession_AllowSessionDuration)
                {
                    FindOrAdd<QuitManager>($"[GPv3] QuitManager", out var info);
                    SolviraPackageDebug.Log("Added QuitManager", $"{(info == Info.Found ? "Found" : "Created")}");
                }
            }
        }
        #endregion

        #region Utils
        /// <summary>
        /// Searches the scene for any active object of type T wherever it sits, so an existing
        /// instance is returned and the template and parent are ignored. The out value tells the
        /// caller which of the two happened.
        /// </summary>
        private static T FindOrCreate<T>(T template, Transform parent, out Info info)
            where T : UnityEngine.Component
        {
            var obj = GameObject.FindObjectOfType<T>();
            if (obj != null)
            {
                info = Info.Found;
                return obj;
            }

            obj = GameObject.Instantiate(template, parent);
            GeneratedObjectFormatting(obj.gameObject);
            info = Info.Created;
            return obj;
        }
        /// <summary>
        /// This overload adds T to the given GameObject, or, when parent is null, to a new object
        /// named after T's full type name. Unlike the other two helpers it does not rename what it
        /// creates.
        /// </summary>
        private static T FindOrAdd<T>(GameObject parent, out Info info)
            where T : UnityEngine.Component
        {
            var obj = GameObject.FindObjectOfType<T>();
            if (obj != null)
            {
                info = Info.Found;
                return obj;
            }

            if (parent != null)
            {
                obj = parent.AddComponent<T>();
            }
            else
            {
                obj = new GameObject(typeof(T).ToString()).AddComponent<T>();
            }
            info = Info.Created;
            return obj;
        }
        /// <summary>
        /// Like FindOrCreate, but it builds a bare object with the given name and adds T to it. The
        /// name's bracket prefix then decides how GeneratedObjectFormatting renames it.
        /// </summary>
        private static T FindOrAdd<T>(string name, out Info info)
            where T : UnityEngine.Component
        {
            var obj = GameObject.FindObjectOfType<T>();
            if (obj != null)
            {
                info = Info.Found;
                return obj;
            }

            obj = new GameObject(name).AddComponent<T>();
            GeneratedObjectFormatting(obj.gameObject);
            info = Info.Created;
            return obj;
        }

        /// <summary>
        /// Examples: "[Tool] ScreenMode" becomes "[Solvira - Tool] ScreenMode"; "Console(Clone)"
        /// becomes "[Solvira] Console".
        /// </summary>
        private static void GeneratedObjectFormatting(GameObject target)
        {
            // Replace changes every "[", not just the first, so "[A] [B]" becomes "[Solvira - A]
            // [Solvira - B]".
            if (target.name.StartsWith("["))
            {
                target.name = target.name.Replace("[", "[Solvira - ");
            }
            else
            {
                target.name = $"[Solvira] {target.name}";
            }

            target.name = target.name.Replace("(Clone)", "");
            // Created objects here have no parent, so this moves each one to the end of the
            // scene's root objects.
            target.transform.SetAsLastSibling();
        }
        #endregion
    }
}
