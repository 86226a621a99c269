// The tools' templates: the in-game console, the shortcuts panel and the FPS panel.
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
            // The entry template stays active under an inactive holder, so its copies show.
            var entry = Ui.Go("Entry", Ui.Go("Templates", console.transform, false).transform);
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
            // One toggle on at a time; the template stays active under an inactive holder.
            panel.template = Ui.Toggle("Template", Ui.Go("Templates", panel.transform, false).transform);
            panel.template.group = panel.container.gameObject.AddComponent<ToggleGroup>();
            Ui.Button("Button_Open", panel.transform, panel, nameof(panel.Open));
            Ui.Button("Button_Close", panel.mainPanel.transform, panel, nameof(panel.Close));
            Ui.Button("Button_Left", panel.mainPanel.transform, panel, nameof(panel.Left));
            Ui.Button("Button_Right", panel.mainPanel.transform, panel, nameof(panel.Right));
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
