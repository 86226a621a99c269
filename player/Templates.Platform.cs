// The platform manager and the platform panel templates.
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.Analysis;
using Solvira.Device.Platform.Internal.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static partial class Templates
    {
        static StaticVR_Manager PlatformManager()
        {
            // All the device managers share one object. The template is typed by the StaticVR
            // manager because that is the type the resources field takes.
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
            // PanelFrame must come first: MotionBlocks and StaticVRAtoms find its blocks by path.
            PanelFrame(panel);
            MotionBlocks(panel.transform);
            StaticVRAtoms(panel.transform);
            // The panel is marked only once its whole tree is built.
            Engine.MarkPrefab(panel);
            return panel;
        }

        /// <summary>The force plates' atoms in the panel frame's StaticVR blocks: state, feedback with the tare button, settings.</summary>
        static void StaticVRAtoms(Transform panel)
        {
            // This needs MainPanel/StaticVRBlock and SubPanel/StaticVRBlock from PanelFrame.
            var block = panel.Find("MainPanel/StaticVRBlock");
            StateAtom<Atom_StaticVRState>("StaticVRState", block);

            var feedback = Ui.Add<Atom_StaticVRFeedback>("StaticVRFeedback", block);
            feedback.Background = Ui.Image("Background", feedback.transform);
            feedback.WeightText = Ui.Text("Weight", feedback.transform);
            // The global, left and right cursors share one area.
            var area = Ui.Go("CoPArea", feedback.transform).transform;
            feedback.cursorGlobal = (RectTransform)Ui.Go("CursorGlobal", area).transform;
            feedback.cursorLeft = (RectTransform)Ui.Go("CursorLeft", area).transform;
            feedback.cursorRight = (RectTransform)Ui.Go("CursorRight", area).transform;
            feedback.TareButton = Ui.Button("TareButton", feedback.transform);

            var settings = Ui.Add<Atom_StaticVRSettings>("StaticVRSettings", panel.Find("SubPanel/StaticVRBlock"));
            var view = Ui.Go("CoPView", settings.transform).transform;
            settings.Cursor = (RectTransform)Ui.Go("Cursor", view).transform;
            settings.TrueCursor = (RectTransform)Ui.Go("TrueCursor", view).transform;
            settings.CoPCoordinates = Ui.Text("CoPCoordinates", view);
            Transform row(string name) => Ui.Go(name, settings.transform).transform;
            settings.RearText = Ui.Text("RearText", row("Rear"));
            // Each slider goes in the row made for its text, reached through the text's parent.
            // The four side sliders run 0 to 100 and start at 100.
            settings.RearSlider = Ui.Slider("RearSlider", settings.RearText.transform.parent, 0, 100, 100, true);
            settings.FrontText = Ui.Text("FrontText", row("Front"));
            settings.FrontSlider = Ui.Slider("FrontSlider", settings.FrontText.transform.parent, 0, 100, 100, true);
            settings.LeftText = Ui.Text("LeftText", row("Left"));
            settings.LeftSlider = Ui.Slider("LeftSlider", settings.LeftText.transform.parent, 0, 100, 100, true);
            settings.RightText = Ui.Text("RightText", row("Right"));
            settings.RightSlider = Ui.Slider("RightSlider", settings.RightText.transform.parent, 0, 100, 100, true);
            settings.BalanceText = Ui.Text("BalanceText", row("Balance"));
            // Balance runs 0 to 1 and starts centred at 0.5. Sensitivity runs 0.5 to 2 and starts
            // at 1.
            settings.BalanceSlider = Ui.Slider("BalanceSlider", settings.BalanceText.transform.parent, 0, 1, 0.5f);
            settings.SensitivityText = Ui.Text("SensitivityText", row("Sensitivity"));
            settings.SensitivitySlider = Ui.Slider("SensitivitySlider", settings.SensitivityText.transform.parent, 0.5f, 2, 1);
        }
    }
}
