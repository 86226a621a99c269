// The Solvira templates that SolviraPackageResources names, as the missing prefab assets would
// hold them, registered for Resources.Load under Solvira/SolviraResources.
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.Analysis;
using Solvira.Device.Tracker;
using Solvira.Tools;
using Solvira.Tools.LicenseManager.QLM;
using Solvira.Utility;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
    public static class Templates
    {
        public static void Register()
        {
            var resources = ScriptableObject.CreateInstance<SolviraPackageResources>();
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
            Resources.Register($"{SolviraPackageResources.resourcesFilePath}/SolviraResources", resources);
        }

        static T Prefab<T>(string name) where T : Component
        {
            var go = Ui.Go(name);
            Engine.MarkPrefab(go);
            return go.AddComponent<T>();
        }

        static TrackerManager TrackerManager()
        {
            var manager = Prefab<TrackerManager>("TrackerManager");
            var tracker = Ui.Go("Tracker", manager.transform);
            Ui.Set(manager, "_trackerPrefab", tracker);
            return manager;
        }

        static StaticVR_Manager PlatformManager()
        {
            var manager = Prefab<StaticVR_Manager>("PlatformManager");
            var go = manager.gameObject;
            go.AddComponent<MotionVR_Manager>();
            go.AddComponent<MotionVRPlus_Manager>();
            go.AddComponent<Analysis_Manager>();
            go.AddComponent<DevicesActivation>();
            return manager;
        }

        static GameObject PlatformPanel()
        {
            var panel = Ui.Go("PlatformPanel");
            Engine.MarkPrefab(panel);
            return panel;
        }

        static InGameConsole Console()
        {
            var console = Prefab<InGameConsole>("Console");
            console.mainPanel = Ui.Go("MainPanel", console.transform, false);
            console.container = Ui.Go("Container", console.mainPanel.transform).transform;
            var entry = Ui.Go("Entry", console.transform, false);
            Ui.Text("Label", entry.transform);
            Ui.Text("Label", Ui.Go("Count", entry.transform).transform);
            console.template = (RectTransform)entry.transform;
            return console;
        }

        static ShortcutsPanel ShortcutsPanel()
        {
            var panel = Prefab<ShortcutsPanel>("ShortcutsPanel");
            panel.mainPanel = Ui.Go("MainPanel", panel.transform);
            panel.mainImage = Ui.Image("MainImage", panel.mainPanel.transform);
            panel.container = Ui.Go("Container", panel.mainPanel.transform).transform;
            panel.template = Ui.Toggle("Template", panel.transform);
            panel.template.gameObject.SetActive(false);
            return panel;
        }

        static FPSCounterPanel FPSPanel()
        {
            var panel = Prefab<FPSCounterPanel>("FPSPanel");
            panel.Label = Ui.Text("Label", Ui.Go("Panel", panel.transform).transform);
            return panel;
        }
    }
}
