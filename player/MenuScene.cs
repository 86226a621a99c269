// The menu scene, as the missing scene asset would hold it: the camera rig, Variables with its
// waiting panel, UIManagerMenu with its widgets, the MeasuresBlock with its rows and field
// template, the slider and switch blocks, and the start button that loads the test scene.
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Player
{
    public static class MenuScene
    {
        public const string Name = "Menu";

        public static void Build()
        {
            var variables = Ui.Add<Variables>("Variables");
            var waiting = Ui.Go("WaitingPanel", variables.transform);
            Ui.Text("Label", waiting.transform, "Waiting for the patient-management software...");
            // The panel is set on Variables only once its label is in place.
            Ui.Set(variables, "WaitingPanel", waiting);

            // Like every scene, the menu has its camera, under the rig that the tools look for; both
            // carry a plain Transform, as in a scene.
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.transform.SetParent(new GameObject("CameraRig").transform, false);
            // The MainCamera tag makes this camera Camera.main, which the "head" command moves.
            camera.gameObject.tag = "MainCamera";
            camera.gameObject.AddComponent<AudioListener>();

            var canvas = Ui.Go("Menu").transform;
            var menu = canvas.gameObject.AddComponent<UIManagerMenu>();
            // Built before the widgets because the menu's count field is taken from this block
            // further down.
            menu.measuresBlock = BuildMeasures(canvas);

            menu.Toggle_MeasureMode = Ui.Toggle("Toggle_MeasureMode", canvas, true);
            menu.Toggle_Asservissement = Ui.Toggle("Toggle_Asservissement", canvas);
            menu.Toggle_ShowArrows = Ui.Toggle("Toggle_ShowArrows", canvas);
            menu.Toggle_ShowRod = Ui.Toggle("Toggle_ShowRod", canvas, true);

            var vvsd = Ui.Go("VVSD", canvas);
            menu.Slider_VVSD_RotationSpeed = Ui.SliderBlock("Slider_VVSD_RotationSpeed", vvsd.transform, 0, 50, 25, format: "F1");
            menu.Slider_VVSD_Distance = Ui.SliderBlock("Slider_VVSD_Distance", vvsd.transform, 0, 4, 1, true);
            menu.GameObjects_VVSD = new[] { vvsd };

            var rft = Ui.Go("RFT", canvas);
            menu.InputField_RFTAngle = Ui.Field("InputField_RFTAngle", rft.transform, "18");
            var environment = Ui.Add<SwitchBlock>("Toggle_Environnement", rft.transform);
            // Sets the starting state without firing listeners while the scene is being built.
            environment.SetIsOnWithoutNotify(true);
            environment.targetGraphic = Ui.Image("Knob", environment.transform);
            // Gives the switch an event object of its own; no listener is added to it here.
            environment.OnInvertedValueChanged = new SwitchBlock.UnityEventBool();
            menu.Toggle_Environnement = environment;
            menu.GameObjects_RFT = new[] { rft };

            menu.Toggle_Inclinaison = Ui.Toggle("Toggle_Inclinaison", canvas);
            var tilt = Ui.Go("Inclinaison", canvas);
            // Five head-angle fields, InputField_HeadAngle1 to InputField_HeadAngle5.
            menu.InputFields_headAngles = Enumerable.Range(1, 5).Select(i => Ui.Field($"InputField_HeadAngle{i}", tilt.transform)).ToArray();
            menu.Slider_Tolerence = Ui.SliderBlockField("Slider_Tolerence", tilt.transform, 0, 10, 4);
            menu.GameObjects_Inclinaison = new[] { tilt };

            menu.Toggle_RodImage = Ui.Toggle("Toggle_RodImage", canvas, true);
            var images = Ui.Go("RodImages", canvas);
            // The group makes the four image toggles exclusive, and only the first starts on.
            var group = images.AddComponent<ToggleGroup>();
            menu.Toggles_RodImages = Enumerable.Range(0, 4).Select(i =>
            {
                var t = Ui.Toggle($"Toggle_RodImage{i}", images.transform, i == 0);
                t.group = group;
                // Each toggle passes its own index, 0 to 3, to SetCurrentImageUsed.
                t.onValueChanged.AddPersistentListener(menu, nameof(UIManagerMenu.SetCurrentImageUsed), i);
                return t;
            }).ToArray();
            // One RodImage under each toggle, in the same order, so Transform_RodImages[i] belongs
            // to Toggles_RodImages[i].
            menu.Transform_RodImages = menu.Toggles_RodImages.Select(t => (RectTransform)Ui.Image("RodImage", t.transform).transform).ToArray();

            var fromGP = Ui.Go("MeasuresFromGP", canvas);
            // 24 measure texts, Measure1 to Measure24, each starting at "0".
            menu.measuresFromGP = Enumerable.Range(1, 24).Select(i => Ui.Text($"Measure{i}", fromGP.transform, "0")).ToArray();
            // This is the same field the measures block edits, not a second one.
            menu.InputField_MeasuresCount = menu.measuresBlock.inputFieldCount;

            // The test scene does not build Variables and uses the one made here.
            Ui.Button("Button_Start", canvas, () => SceneManager.LoadScene(TestScene.Name));
        }

        static MeasuresBlock BuildMeasures(Transform canvas)
        {
            var block = Ui.Add<MeasuresBlock>("MeasuresBlock", canvas);
            var t = block.transform;
            block.inputFieldCount = Ui.Field("InputField_MeasuresCount", t, "4");
            // The count field passes itself to the handler when editing ends.
            block.inputFieldCount.onEndEdit.AddPersistentListener(block, nameof(MeasuresBlock.OnEndEdit_InputFieldCount), block.inputFieldCount);
            block.button_Remove = Ui.Button("Button_Remove", t, block, nameof(MeasuresBlock.Remove));
            block.button_Add = Ui.Button("Button_Add", t, block, nameof(MeasuresBlock.Add));

            var rows = Ui.Go("Rows", t).transform;
            Ui.Text("Header", rows, "Measures");
            block.elementsContainers = Enumerable.Range(1, 4).Select(i => Ui.Go($"Row{i}", rows).transform).ToArray();
            block.RandomButton = (RectTransform)Ui.Button("Button_Random", rows, block, nameof(MeasuresBlock.SpecialRandom)).transform;

            // The element has no parent and is marked as a prefab: it is a template the block
            // copies and is never placed under a row here.
            var element = Ui.Go("Element");
            Ui.Text("Label", element.transform);
            var field = Ui.Field("InputField", element.transform, "0.0");
            // The listener is bound to the template's own field.
            field.onEndEdit.AddPersistentListener(block, nameof(MeasuresBlock.OnEndEdit_InputFieldMeasure), field);
            Engine.MarkPrefab(element);
            block.template_element = element;
            return block;
        }
    }
}
