// The Solvira templates that SolviraPackageResources names, as the missing prefab assets would
// hold them, registered for Resources.Load under Solvira/SolviraResources.
using Solvira.Tools;
using Solvira.Tools.LicenseManager.QLM;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    public static partial class Templates
    {
        public static void Register()
        {
            var resources = ScriptableObject.CreateInstance<SolviraPackageResources>();
            // BeginLoad and EndLoad bracket the building of every template. The resources are
            // registered only after EndLoad.
            Engine.BeginLoad();
            resources.template_LicenseManager = Prefab<LicenseManager>("LicenseManager");
            resources.template_TrackerManager = TrackerManager();
            resources.template_PlatformManager = PlatformManager();
            resources.template_PlatformPanel = PlatformPanel();
            resources.template_InGameConsole = Console();
            resources.template_ShortcutsPanel = ShortcutsPanel();
            resources.template_ScreenMode = Prefab<ScreenMode>("ScreenMode");
            resources.template_FPSPanel = FPSPanel();
            resources.template_EventSystem = Prefab<StandaloneInputModule>("EventSystem");
            Engine.EndLoad();
            // Registered under resourcesFilePath plus "/SolviraResources", the name Resources.Load
            // will be asked for.
            Resources.Register($"{SolviraPackageResources.resourcesFilePath}/SolviraResources", resources);
        }

        internal static T Prefab<T>(string name) where T : Component
        {
            var go = Ui.Go(name);
            // The object is marked before its component is added, so the component goes onto an
            // object that is already marked.
            Engine.MarkPrefab(go);
            return go.AddComponent<T>();
        }
    }
}
