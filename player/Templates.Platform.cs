// The platform manager and the platform panel templates.
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.Analysis;
using Solvira.Device.Tracker;
using Solvira.Tools;
using Solvira.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static partial class Templates
    {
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
            PanelFrame(panel);
            MotionBlocks(panel.transform);
            Engine.MarkPrefab(panel);
            return panel;
        }
    }
}
