// The motion platforms' blocks of the platform panel: MotionVR's state, global amplitude, settings
// and start-button blocker, and MotionVR+'s state.
using System.Linq;
using Solvira.Device.Platform.Internal.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace Player
{
    public static partial class Templates
    {
        /// <summary>The atoms in the panel frame's MotionVR, MotionVR+ and MotionVR settings blocks.</summary>
        static void MotionBlocks(Transform panel)
        {
            // These path lookups need the blocks that PanelFrame builds, so PanelFrame has to run
            // before this method.
            var block = panel.Find("MainPanel/MotionVRBlock");
            StateAtom<Atom_MotionVRState>("MotionVRState", block);

            var amplitude = Ui.Add<Atom_MotionVRGlobalAmplitude>("GlobalAmplitude", block);
            amplitude.AmplitudeText = Ui.Text("Text", amplitude.transform);
            amplitude.Amplitude = Ui.Slider("Amplitude", amplitude.transform, 0, 1, 0.25f);
            // Builds the chain Handle Slide Area/Handle/HandleLightMode under the slider. Nothing
            // is attached to it here.
            Ui.Go("HandleLightMode", Ui.Go("Handle", Ui.Go("Handle Slide Area", amplitude.Amplitude.transform).transform).transform);
            // Five presets named by percent: Preset0, Preset25, Preset50, Preset75 and Preset100.
            amplitude.Presets = Enumerable.Range(0, 5).Select(i => Ui.Button($"Preset{i * 25}", amplitude.transform)).ToArray();

            var blocker = Ui.Add<StartButtonBlocker>("StartButtonBlocker", block);
            Ui.Text("Blocked", blocker.transform, "MotionVR initialization...");

            var settings = Ui.Add<Atom_MotionVRSettings>("MotionVRSettings", panel.Find("SubPanel/MotionVRBlock"));
            var t = settings.transform;
            settings.Cursor = (RectTransform)Ui.Go("Cursor", t).transform;
            // Each Factor call below adds a text and a 0 to 1 slider that starts at 0.25.
            settings.AllFactorsFeedback = Ui.Add<UILineRenderer>("AllFactorsFeedback", t);
            (settings.RearText, settings.RearSlider) = Factor("Rear", t);
            (settings.FrontText, settings.FrontSlider) = Factor("Front", t);
            (settings.LeftText, settings.LeftSlider) = Factor("Left", t);
            (settings.RightText, settings.RightSlider) = Factor("Right", t);
            (settings.BottomText, settings.BottomSlider) = Factor("Bottom", t);
            (settings.TopText, settings.TopSlider) = Factor("Top", t);
            settings.ManualControlToggle = Ui.Toggle("ManualControl", t);
            settings.FlexibleModeToggle = Ui.Toggle("FlexibleMode", t);
            // The smoothness text and slider sit under this group, so showing or hiding the group
            // covers both.
            settings.FlexibleModeSettings = Ui.Go("FlexibleModeSettings", t);
            settings.FlexibleModeSmoothnessText = Ui.Text("SmoothnessText", settings.FlexibleModeSettings.transform);
            settings.FlexibleModeSmoothnessSlider = Ui.Slider("Smoothness", settings.FlexibleModeSettings.transform, 0, 1, 0.5f);
            Ui.Image("Fill", Ui.Go("Fill Area", settings.FlexibleModeSmoothnessSlider.transform).transform);

            // MotionVR+ gets only a state atom and has no settings block.
            StateAtom<Atom_MotionVRPlusState>("MotionVRPlusState", panel.Find("MainPanel/MotionVRPlusBlock"));
        }

        static (Text, Slider) Factor(string name, Transform parent) =>
            (Ui.Text(name + "Text", parent), Ui.Slider(name, parent, 0, 1, 0.25f));

        /// <summary>A device state atom: one object a state, and the retry button.</summary>
        static void StateAtom<T>(string name, Transform parent) where T : Component
        {
            var atom = Ui.Add<T>(name, parent);
            // Each state object is a text showing its own name, set on the atom member of that
            // same name.
            foreach (var state in new[] { "Connected", "Searching", "Disconnected", "Initialization" })
                Ui.Set(atom, state, Ui.Text(state, atom.transform, state).gameObject);
            Ui.Set(atom, "RetryButton", Ui.Button("Retry", atom.transform));
        }
    }
}
