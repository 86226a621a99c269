// The test scene, as the missing scene asset would hold it: GPSynchronizer, the camera rig with the
// main camera, SubjectiveVerticalRotation with the rod, its images and arrows, the VVSD and RFT
// backgrounds, and the clinician panel (UIManager) with its texts, sliders, tilt panels, the
// angles feedback and the final results panel. Variables comes from the menu scene, kept by
// DontDestroyOnLoad. Art is blank sprites.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Exercices = Variables.Exercices;

namespace Player
{
    public static partial class TestScene
    {
        public const string Name = "Test";

        public static void Build()
        {
            Ui.Add<GPSynchronizer>("GPSynchronizer");
            // This is the same rig as in the menu: the camera under CameraRig, tagged MainCamera.
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.transform.SetParent(new GameObject("CameraRig").transform, false);
            camera.gameObject.tag = "MainCamera";
            camera.gameObject.AddComponent<AudioListener>();
            // The package adds the recenter tool to the first scene's rig only: the test scene has its own.
            camera.transform.parent.gameObject.AddComponent<Solvira.Tools.SteamVR_Recenter>();

            var test = Ui.Add<SubjectiveVerticalRotation>("SubjectiveVerticalRotation");
            test.mainCamera = camera;
            // Four parameter sets. VVS, VVSD and the first RFT use rod length 1 at distance 1.49.
            // The second RFT uses length 2 at distance 3.
            test.parameters = new List<SubjectiveVerticalRotation.SubjectiveVerticalParameters>
            {
                Parameters(Exercices.VVS, 1, 1.49f), Parameters(Exercices.VVSD, 1, 1.49f),
                Parameters(Exercices.RFT, 1, 1.49f), Parameters(Exercices.RFT, 2, 3f),
            };
            // Four 1×1 blank sprites with the pivot at the centre (0.5, 0.5), one for each of the
            // menu's four rod-image toggles.
            test.rodImages = Enumerable.Range(0, 4).Select(i => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.one / 2)).ToArray();
            // RodObjects holds the rod pivot and both background pivots.
            var rod = test.RodObjects = Ui.Go("RodObjects").transform;
            test.RodPivot = Rect(Ui.Go("RodPivot", rod));
            test.verticalBar = Rect(Ui.Image("VerticalBar", test.RodPivot));
            test.horizontalBar = Rect(Ui.Image("HorizontalBar", test.RodPivot));
            // Kept as Images because the UIManager below takes these same two.
            var verticalImage = Ui.Image("VerticalImage", test.RodPivot);
            var horizontalImage = Ui.Image("HorizontalImage", test.RodPivot);
            test.verticalImage = verticalImage.rectTransform;
            test.horizontalImage = horizontalImage.rectTransform;
            test.arrowsPivot = Rect(Ui.Go("ArrowsPivot", test.RodPivot));
            test.turnLeftArrow = Ui.Image("TurnLeftArrow", test.arrowsPivot);
            test.turnRightArrow = Ui.Image("TurnRightArrow", test.arrowsPivot);
            test.VVSDBackgroundPivot = Rect(Ui.Go("VVSDBackgroundPivot", rod));
            Ui.Image("VVSDBackground", test.VVSDBackgroundPivot);
            test.RFTBackgroundPivot = Ui.Go("RFTBackgroundPivot", rod).transform;
            test.RFT_Box = Ui.Image("RFT_Box", test.RFTBackgroundPivot).transform;
            test.RFT_Room = Ui.Image("RFT_Room", test.RFTBackgroundPivot).transform;

            var canvas = Ui.Go("Canvas").transform;
            var ui = canvas.gameObject.AddComponent<UIManager>();
            ui.subjectiveVerticalRotation = test;
            ui.Text_Measure = Ui.Text("Text_Measure", canvas);
            ui.Text_HeadAngle = Ui.Text("Text_HeadAngle", canvas);
            ui.Text_RodAngle = Ui.Text("Text_RodAngle", canvas);
            ui.Text_Mode = Ui.Text("Text_Mode", canvas);
            ui.panel_inclinaison = Ui.Go("Panel_Inclinaison", canvas);
            ui.Text_Inclinaison = Ui.Text("Text_Inclinaison", ui.panel_inclinaison.transform);
            ui.Image_Vertical = verticalImage;
            ui.Image_Horizontal = horizontalImage;
            ui.Slider_backgroundSize = Ui.SliderBlock("Slider_backgroundSize", canvas, 0, 4, 1, true);
            ui.Slider_scrollSpeed = Ui.SliderBlock("Slider_scrollSpeed", canvas, 0, 50, 25);
            ui.Slider_tolerence = Ui.SliderBlock("Slider_tolerence", canvas, 0, 10, 4, format: "F1");
            ui.panel_TiltError = Ui.Go("Panel_TiltError", canvas);
            var error = ui.panel_TiltError.transform;
            ui.text_TiltError_Left = Ui.Text("Text_TiltError_Left", error, "Tilt your head to the left").gameObject;
            ui.text_TiltError_Right = Ui.Text("Text_TiltError_Right", error, "Tilt your head to the right").gameObject;
            ui.Image_TiltError_Left = Ui.Image("Image_TiltError_Left", error).gameObject;
            ui.Image_TiltError_Right = Ui.Image("Image_TiltError_Right", error).gameObject;
            // The "Straighten your head" panel is a child of the camera, so it moves with the
            // head.
            ui.panel_TiltError_head = Ui.Go("Panel_TiltError_Head", camera.transform);
            Ui.Text("Text", ui.panel_TiltError_head.transform, "Straighten your head");
            Ui.Button("Button_Quit", canvas, ui, nameof(UIManager.QuitButtonPressed));

            var feedback = Ui.Add<AnglesFeedBack>("AnglesFeedBack", canvas);
            feedback.subjectiveVerticalRotation = test;
            feedback.pivotHead = Rect(Ui.Image("PivotHead", feedback.transform));
            feedback.pivotInclinaison = Rect(Ui.Image("PivotInclinaison", feedback.transform));
            feedback.pivotRod = Rect(Ui.Image("PivotRod", feedback.transform));
            feedback.headAreaImage = Ui.Image("HeadArea", feedback.transform);
            // Filled type, so the fill amount can draw the head area.
            feedback.headAreaImage.type = Image.Type.Filled;
            feedback.headAreaTransfrom = feedback.headAreaImage.rectTransform;

            ui.finalResultPanel = BuildFinalResults(canvas, test).gameObject;
            // The results panel starts hidden.
            ui.finalResultPanel.SetActive(false);
            BuildDevices();
        }

        static SubjectiveVerticalRotation.SubjectiveVerticalParameters Parameters(Exercices exercice, float length, float distance) =>
            new SubjectiveVerticalRotation.SubjectiveVerticalParameters { exercice = exercice, rodLengths = length, rodDistance = distance, backgroundColor = Color.black };

        /// <summary>
        /// The cast throws InvalidCastException on an object with a plain Transform, such as the
        /// camera rig.
        /// </summary>
        static RectTransform Rect(Component c) => (RectTransform)c.transform;
        static RectTransform Rect(GameObject go) => (RectTransform)go.transform;

        /// <summary>A row of cells: texts when labelled, bars otherwise.</summary>
        static Transform Row(string name, Transform parent, int count, bool labelled = false)
        {
            var row = Ui.Go(name, parent).transform;
            for (int i = 1; i <= count; i++)
                if (labelled) Ui.Text($"Cell{i}", row, i.ToString()); else Ui.Image($"Bar{i}", row);
            return row;
        }

        /// <summary>The results tables: 24 angle columns, 5 head-angle rows, and a cell template whose first child holds the text.</summary>
        static FinalResultPanel BuildFinalResults(Transform canvas, SubjectiveVerticalRotation test)
        {
            var panel = Ui.Add<FinalResultPanel>("FinalResultPanel", canvas);
            var p = panel.transform;
            panel.subjectiveVerticalRotation = test;
            var normal = panel.Table_Normal = Rect(Ui.Go("Table_Normal", p));
            panel.normalModeTable = normal.gameObject;
            // 24 header cells labelled 1 to 24, and 24 bars under them.
            panel.containerNormalHeader = Row("Header", normal, 24, true);
            panel.containerNormalBar = Row("Bars", normal, 24);
            panel.containerNormalModeAngle = Ui.Go("RodAngles", normal).transform;
            panel.containerNormalModeHeadAngle = Ui.Go("HeadAngles", normal).transform;

            var tilt = panel.Table_Inclinaison = Rect(Ui.Go("Table_Inclinaison", p));
            // The height is fixed at 400. The width delta is 0, so the width follows the anchors.
            tilt.sizeDelta = new Vector2(0, 400);
            panel.inclinaisonModeTable = tilt.gameObject;
            panel.containerInclinaisonHeader = Row("Header", tilt, 24, true);
            panel.containerInclinaisonBar = Row("Bars", tilt, 24);
            // Six horizontal bars.
            panel.containerInclinaisonHorizontalBar = Row("HorizontalBars", tilt, 6);
            // Five rows, one for each of the menu's five head-angle fields.
            panel.containerInclinaisonModeAngle = Enumerable.Range(1, 5).Select(i => Ui.Go($"Row{i}", tilt).transform).ToArray();
            panel.containerTextHeadAngles = Enumerable.Range(1, 5).Select(i => Ui.Text($"HeadAngle{i}", tilt)).ToArray();

            panel.text_average = Ui.Text("Text_Average", p);
            panel.text_averageWithoutExtremum = Ui.Text("Text_AverageWithoutExtremum", p);
            panel.text_averageHeadAngle = Ui.Text("Text_AverageHeadAngle", p);
            panel.text_maxMeasure = Ui.Text("Text_MaxMeasure", p);
            panel.text_minMeasure = Ui.Text("Text_MinMeasure", p);

            // The cell template has no parent and is marked as a prefab. Its first child is the
            // text.
            panel.template_text = Ui.Go("Cell");
            Ui.Text("Text", panel.template_text.transform);
            Engine.MarkPrefab(panel.template_text);
            return panel;
        }

        /// <summary>The trackers' play area and the external device synchronisation (TestScene.Devices.cs).</summary>
        static partial void BuildDevices();
    }
}
