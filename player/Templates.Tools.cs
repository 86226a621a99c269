// The tools' templates: the in-game console, the shortcuts panel and the FPS panel.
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
