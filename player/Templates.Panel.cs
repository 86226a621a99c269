// The platform panel's frame: the UIManager with its main and sub panels and their device and
// analysis blocks (the device atoms go into these blocks by path, e.g. MainPanel/StaticVRBlock),
// the popups, the analysis atom and the posturographic report with its cameras.
using System.Linq;
using Solvira.Device.Platform.Internal.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using PanelManager = Solvira.Device.Platform.Internal.UI.UIManager;

namespace Player
{
    public static partial class Templates
    {
        static void PanelFrame(GameObject panel)
        {
            // The alias keeps this platform UIManager apart from the test scene's UIManager.
            var ui = panel.AddComponent<PanelManager>();
            ui.MainPanel = Ui.Go("MainPanel", panel.transform);
            ui.SubPanel = Ui.Go("SubPanel", panel.transform);
            // Each block gets a title without "Block", e.g. "StaticVRBlock" shows "StaticVR".
            GameObject Block(GameObject parent, string name) { var b = Ui.Go(name, parent.transform); Ui.Text("Title", b.transform, name.Replace("Block", "")); return b; }
            // These names are the paths MotionBlocks and StaticVRAtoms look up. The sub panel has
            // no MotionVR+ block.
            ui.StaticVRBlock = Block(ui.MainPanel, "StaticVRBlock");
            ui.MotionVRBlock = Block(ui.MainPanel, "MotionVRBlock");
            ui.MotionVRPlusBlock = Block(ui.MainPanel, "MotionVRPlusBlock");
            ui.AnalysisBlock = Block(ui.MainPanel, "AnalysisBlock");
            ui.SubPanel_StaticVRBlock = Block(ui.SubPanel, "StaticVRBlock");
            ui.SubPanel_MotionVRBlock = Block(ui.SubPanel, "MotionVRBlock");
            ui.SubPanel_AnalysisBlock = Block(ui.SubPanel, "AnalysisBlock");
            ui.OpenCloseButton = Ui.Button("OpenCloseButton", ui.MainPanel.transform);
            ui.ButtonArrowImage = (RectTransform)Ui.Image("Arrow", ui.OpenCloseButton.transform).transform;
            // The emergency stop sits in the MotionVR block and calls SetEmergencyStop on the
            // panel manager.
            Ui.Button("EmergencyStopButton", ui.MotionVRBlock.transform, ui, nameof(PanelManager.SetEmergencyStop));

            // The analysis atom goes on the block object itself, so its buttons sit beside the
            // block's title.
            var analysis = ui.AnalysisBlock.AddComponent<Atom_Analysis>();
            analysis.StartButton = Ui.Button("StartRecordingButton", analysis.transform);
            analysis.StopButton = Ui.Button("StopRecordingButton", analysis.transform);
            analysis.RecordingFeedback = Ui.Text("RecordingFeedback", analysis.transform, "Recording").gameObject;

            var popups = Ui.Add<PopupsManager>("Popups", panel.transform);
            GameObject Popup(string name, string text) { var p = Ui.Go(name, popups.transform); Ui.Text("Label", p.transform, text); return p; }
            popups.TareIssue = Popup("TareIssue", "Inconsistent weight: step off the plates and tare");
            // The weight label is inside the TareIssue popup, next to its tare button.
            popups.WeightLabel = Ui.Text("Weight", popups.TareIssue.transform);
            Ui.Button("TareButton", popups.TareIssue.transform, popups, nameof(PopupsManager.Tare));
            popups.ConnectionIssueStaticVR = Popup("ConnectionIssueStaticVR", "StaticVR not connected");
            popups.ConnectionIssueMotionVR = Popup("ConnectionIssueMotionVR", "MotionVR not connected");
            popups.ConnectionIssueMotionVRPlus = Popup("ConnectionIssueMotionVRPlus", "MotionVR+ not connected");
            popups.EmergencyStop = Popup("EmergencyStop", "Emergency stop");
            Ui.Button("UpButton", popups.EmergencyStop.transform, popups, nameof(PopupsManager.EmergencyMovement_Up));
            Ui.Button("DownButton", popups.EmergencyStop.transform, popups, nameof(PopupsManager.EmergencyMovement_Down));
            popups.MovetoRestPosition = Popup("MovetoRestPosition", "Moving to the rest position");
            popups.MovetoParkPosition = Popup("MovetoParkPosition", "Moving to the park position");

            // The report canvas, seen only by the report cameras: one A4 page (in points) a camera.
            var report = Ui.Add<Atom_PosturographicReport>("Report", panel.transform);
            report.reportCameras = Enumerable.Range(1, 2).Select(i =>
            {
                var camera = Ui.Add<Camera>($"ReportCamera{i}", report.transform);
                // There are two cameras, so two pages, each with a 24-bit depth buffer.
                camera.targetTexture = new RenderTexture(595, 842, 24);
                return camera;
            }).ToArray();
            report.RecordData = Ui.Text("RecordData", report.transform);
            report.DataText = Ui.Text("DataText", report.transform);
            // Nine vertical axis labels, AxisLabel0 to AxisLabel8.
            report.VerticalAxisLabels = Enumerable.Range(0, 9).Select(i => Ui.Text($"AxisLabel{i}", report.transform)).ToArray();
            report.FrequencyGraph = Ui.Add<UILineRenderer>("FrequencyGraph", report.transform);
            report.StatokinesigramGraph = Ui.Add<UILineRenderer>("StatokinesigramGraph", report.transform);
            report.StatokinesigramElipseGraph = Ui.Add<UILineRenderer>("StatokinesigramEllipseGraph", report.transform);
            report.FrequencyGraphImage = Ui.Add<RawImage>("FrequencyGraphImage", report.transform);
            report.StatokinesigramGraphImage = Ui.Add<RawImage>("StatokinesigramGraphImage", report.transform);
            report.StatokinesigramEllipseGraphImage = Ui.Add<RawImage>("StatokinesigramEllipseGraphImage", report.transform);
        }
    }
}
