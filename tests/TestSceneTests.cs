// The test scene: VVS, VVSD, RFT, head-tilt mode, the clinician panel, the angles feedback and the
// final results panel, driven as the patient and the clinician do.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Player;
using Solvira.PatientManager;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Initialize sets the communication flag and each test leaves it set, so Dispose, which xUnit
    /// calls after each test, clears it.
    /// </summary>
    public class TestSceneTests : IDisposable
    {
        /// <summary>
        /// The private static flag that marks the link to the patient-management software as up.
        /// </summary>
        static readonly FieldInfo Established = typeof(Communication).GetField("_communicationEtablished", BindingFlags.NonPublic | BindingFlags.Static);

        public void Dispose() => Established.SetValue(null, false);

        /// <summary>
        /// Starts the exercise's project, loads the test scene from the menu, and fills GPv3 and
        /// Variables from the parameters as parameter@initialize does, the link then being up.
        /// </summary>
        static SubjectiveVerticalRotation Run(int exercise, string parameters)
        {
            // Project index 0 is VVS and 2 is RFT, as the startup tests show.
            Support.Start(Support.Project(p => p["currentProject"] = exercise));
            // The parameters below stand for the server's: no real server may answer in between.
            ((SocketIOClient.SocketIO)typeof(Communication).GetField("socketClient", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Off("parameter@initialize");
            // The test scene is loaded directly, and one frame lets its objects start before the
            // parameters arrive.
            SceneManager.LoadScene(TestScene.Name);
            Support.Frames(1);
            Initialize(parameters);
            // After the parameters, one more frame lets the scene act on them before the test
            // component is looked up.
            Support.Frames(1);
            return Object.FindObjectOfType<SubjectiveVerticalRotation>();
        }

        static void Initialize(string parameters)
        {
            // Sets each parameter in JSON order through the private SetParameterType, as a name
            // and a JsonElement. OnInitialization then fires, and the flag is set last.
            GPv3.Initialize(true);
            var setType = typeof(Communication).GetMethod("SetParameterType", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var item in JsonDocument.Parse(parameters).RootElement.EnumerateObject())
                setType.Invoke(null, new object[] { item.Name, item.Value });
            Communication.OnInitialization.Invoke();
            Established.SetValue(null, true);
        }

        /// <summary>
        /// A press is seen only by a frame, so each key runs one frame.
        /// </summary>
        static void Key(string name) { Input.PressKey(Input.ParseKey(name)); Support.Frames(1); }
        static string Text(string name) => Commands.Find(name).GetComponent<Text>().text;
        /// <summary>
        /// The overload is chosen by the runtime types of args. Literals must therefore match the
        /// parameter types exactly, as 20f does, and no argument can be null.
        /// </summary>
        static T Call<T>(object target, string method, params object[] args) =>
            (T)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, args.Select(a => a.GetType()).ToArray()).Invoke(target, args);

        [Fact]
        public void VvsKeepsFourFoldedAnswersThenSendsAndQuits()
        {
            var test = Run(0, "{\"angles\":[-20,20,89,10]}");
            // The rod starts at the first angle.
            Assert.Equal(-20, test.GetRodAngle(), 3);
            Input.SetAxis("MoveFast", 1, 0.3f);
            // Moving fast for 30 frames turns the rod 3 degrees, so −20 becomes −17.
            Support.Frames(30);
            Key("space");
            // The answer moves the rod on to the next angle.
            Assert.Equal(20, test.GetRodAngle(), 3);
            Input.SetAxis("MoveSlow", -1, 1);
            // 70 frames of slow movement take 20 down to 19.
            Support.Frames(70);
            // Joystick button 0 answers like space.
            Key("joystick button 0");
            Input.SetAxis("MoveFast", 1, 0.3f);
            Support.Frames(30);
            // 89 + 3 = 92 goes past 90 and is folded to 92 − 180 = −88.
            Key("space");
            // After three answers of four the exercise goes on.
            Assert.False(Engine.HasQuit);
            // The fourth answer, 10 untouched, ends the exercise, shows the results and quits.
            Key("space");

            var rods = test.resultsContainer.GetRodAngles();
            Assert.Equal(new[] { -17f, 19f, -88f, 10f }, rods.Select(a => (float)Math.Round(a)));
            // Each row of angleResult starts with the answered rod angle.
            Assert.Equal(rods, Variables.Instance.angleResult.Select(r => r[0]));
            // GPv3 holds the very array that Variables holds.
            Assert.Same(Variables.Instance.angleResult, GPv3.GetResult<object>("angleResult"));
            Assert.Contains("End of exercice called !", Support.Log);
            Assert.True(Object.FindObjectOfType<UIManager>().finalResultPanel.activeSelf);
            Assert.Contains("Session results", Support.Log);
            Assert.True(Engine.HasQuit);
        }

        [Fact]
        public void HeadTiltRunFollowsTheMeasuresThatTheMenuSet()
        {
            // This project starts on the menu, and the parameters are filled without loading the
            // test scene.
            Support.Start(Support.Project());
            Support.Frames(2);
            Initialize("{\"angles\":[10,-10,5,-5],\"inclinaisonMode\":true,\"headAngles\":[-20,20],\"headAngleTolerance\":4}");
            Support.Frames(2);
            // A measure count of 6 typed into the menu, then Start, opens the scene on measure 1.
            Commands.Run("type InputField_MeasuresCount 6");
            Support.Frames(1);
            Commands.Run("click Button_Start");
            Support.Frames(2);
            Assert.Equal("1/6", Text("Text_Measure"));
            foreach (var roll in new[] { 20, -20 })
            {
                // The last number is the head roll, whose sign is opposite to the head angle, so a
                // roll of 20 meets the first head angle, −20.
                Commands.Run("head 0 0 0 0 0 " + roll);
                for (int i = 0; i < 6; i++) Key("space");
            }

            var test = Object.FindObjectOfType<SubjectiveVerticalRotation>();
            // Six answers for each of the two head angles.
            Assert.Equal(12, test.resultsContainer.results.Count);
            Assert.Equal(2, Variables.Instance.titledAngleResult.Length);
            // One row per head angle with six values each: the four start angles, untouched, then
            // 0 for the two measures past them.
            Assert.All(Variables.Instance.titledAngleResult, row => Assert.Equal(new[] { 10f, -10f, 5f, -5f, 0f, 0f }, row.Select(a => (float)Math.Round(a))));
            Assert.Same(Variables.Instance.titledAngleResult, GPv3.GetResult<object>("angleResult"));
            Assert.Contains("Session results", Support.Log);
            // The log holds one line ending in " ; " for each head-angle row.
            Assert.Equal(2, Support.Log.Count(l => l.EndsWith(" ; ")));
            Assert.True(Engine.HasQuit);
        }

        [Fact]
        public void VvsdTurnsTheBackgroundAndIReversesIt()
        {
            var test = Run(1, "{\"angles\":[20,-20],\"rotationSpeed\":12,\"VVSDRodDistance\":2,\"RFTAngle\":18}");
            var background = test.VVSDBackgroundPivot;
            float start = background.localEulerAngles.z;
            Support.Frames(60);
            // At 12 degrees a second, 60 frames of 1/60 s turn the background 12 degrees.
            Assert.Equal(12, Mathf.DeltaAngle(start, background.localEulerAngles.z), 1);
            Assert.Equal(3.5f, background.localPosition.z, 3);
            Key("i");
            Assert.Equal(-18, Variables.Instance.RFTAngle);
            start = background.localEulerAngles.z;
            Support.Frames(60);
            Assert.Equal(-12, Mathf.DeltaAngle(start, background.localEulerAngles.z), 1);
            Key("joystick button 3");
            Assert.Equal(12, Variables.Instance.rotationSpeed);
            // Escape logs and quits.
            Key("escape");
            Assert.Contains("Escape button pressed", Support.Log);
            Assert.True(Engine.HasQuit);
        }

        [Theory]
        [InlineData(0, "RFT_Box", 1.49f)]
        [InlineData(1, "RFT_Room", 3f)]
        public void RftTiltsTheBoxOrTheRoom(int type, string shown, float rodDistance)
        {
            var test = Run(2, "{\"angles\":[10],\"rftTypes\":" + type + ",\"RFTAngle\":18}");
            Support.Frames(1);
            // rftTypes 0 shows only the box and 1 only the room.
            Assert.Equal(new[] { shown }, new[] { test.RFT_Box, test.RFT_Room }.Where(t => t.gameObject.activeInHierarchy).Select(t => t.name));
            // The RFT background is tilted by RFTAngle, and the VVSD background stays hidden.
            Assert.Equal(18, test.RFTBackgroundPivot.localEulerAngles.z, 3);
            Assert.False(test.VVSDBackgroundPivot.gameObject.activeSelf);
            Assert.Equal(rodDistance, test.RodPivot.localPosition.z, 3);
        }

        [Fact]
        public void HeadTiltModeWaitsForTheHeadAndFillsTheGrid()
        {
            var test = Run(0, "{\"angles\":[10,-10],\"inclinaisonMode\":true,\"headAngles\":[20,0],\"headAngleTolerance\":4}");
            var ui = Object.FindObjectOfType<UIManager>();
            // An answer before the head is in place records nothing. It shows the tilt error on
            // the right side only and hides the rod.
            Key("space");
            Assert.Empty(test.resultsContainer.results);
            Assert.True(ui.panel_TiltError.activeSelf && ui.panel_TiltError_head.activeSelf && ui.text_TiltError_Right.activeSelf);
            Assert.False(ui.text_TiltError_Left.activeSelf || test.verticalBar.gameObject.activeSelf);

            // A roll of −19 is 1 away from the wanted 20, inside the tolerance of 4, so the error
            // panel goes.
            Commands.Run("head 0 0 0 0 0 -19");
            Support.Frames(1);
            Assert.False(ui.panel_TiltError.activeSelf);
            var feedback = Object.FindObjectOfType<AnglesFeedBack>();
            // The feedback shows the target tilt at −20 and the head at −19, with the same sign as
            // the roll.
            Assert.Equal(-20, Mathf.DeltaAngle(0, feedback.pivotInclinaison.localEulerAngles.z), 3);
            Assert.Equal(-19, Mathf.DeltaAngle(0, feedback.pivotHead.localEulerAngles.z), 3);
            Assert.Equal(80, Mathf.DeltaAngle(0, feedback.pivotRod.localEulerAngles.z), 3);
            // The head area fill is the tolerance over a full turn, 4/360.
            Assert.Equal(4 / 360f, feedback.headAreaImage.fillAmount, 5);
            Key("space");
            Key("space");
            Commands.Run("head 0 0 0 0 0 0");
            Key("space");
            Key("space");
            // Two answers at tilt 20, then two at 0.
            Assert.Equal(new[] { 20f, 20f, 0f, 0f }, test.resultsContainer.results.Select(r => r.headTilt));
            // titledAngleResult has one row per head angle, each holding both rod angles.
            Assert.Equal(new[] { new[] { 10f, -10f }, new[] { 10f, -10f } }, Variables.Instance.titledAngleResult.Select(r => r.Select(a => (float)Math.Round(a))));
            Assert.True(Engine.HasQuit);
        }

        [Fact]
        public void ClinicianPanelShowsTheCountersAndWritesTheSlidersBack()
        {
            Run(1, "{\"angles\":[-20,20],\"modes\":1,\"inclinaisonMode\":true,\"headAngles\":[0,5],\"headAngleTolerance\":4}");
            // After one answer the counters show the second measure.
            Key("space");
            Assert.Equal("2/2", Text("Text_Measure"));
            Assert.Equal("1/2 : 0", Text("Text_Inclinaison"));
            Assert.Equal("20.0", Text("Text_RodAngle"));
            Assert.Equal("Horizontal", Text("Text_Mode"));
            // A head at 0 is within tolerance of the wanted 0, so the angle is green and prints as
            // −0.0.
            Assert.Equal("<color=#00ff00>-0.0</color>", Text("Text_HeadAngle"));

            Commands.Run("slide Slider_scrollSpeed/Slider 30");
            Commands.Run("slide Slider_backgroundSize/Slider 3");
            Commands.Run("slide Slider_tolerence/Slider 6.5");
            Support.Frames(1);
            // Each slider writes its value back into Variables.
            Assert.Equal((30f, 3, 6.5f), (Variables.Instance.rotationSpeed, Variables.Instance.VVSDRodDistance, Variables.Instance.headAngleTolerance));
            Commands.Run("click Button_Quit");
            Support.Frames(1);
            Assert.Contains("Quit button pressed", Support.Log);
            Assert.True(Engine.HasQuit);
        }

        [Theory]
        [InlineData(false, "Table_Normal/RodAngles")]
        [InlineData(true, "Table_Inclinaison/Row1")]
        public void FinalPanelBuildsOneCellPerResult(bool tilt, string row)
        {
            // The exercise has three angles but gets only two answers, so it holds two results.
            Run(0, "{\"angles\":[10,-10,5],\"inclinaisonMode\":" + (tilt ? "true" : "false") + ",\"headAngles\":[0,0]}");
            Key("space");
            Key("space");
            var ui = Object.FindObjectOfType<UIManager>();
            // The panel is opened by hand because the exercise has not finished.
            ui.finalResultPanel.SetActive(true);
            Support.Frames(1);

            var cells = Commands.Find(row).transform;
            // Each result gets one cell, holding its angle to one decimal.
            Assert.Equal(new[] { "10.0", "-10.0" }, Enumerable.Range(0, cells.childCount).Select(i => cells.GetChild(i).GetChild(0).GetComponent<Text>().text));
            var table = Commands.Find(tilt ? "Table_Inclinaison" : "Table_Normal").transform;
            // The tilt table's header has 3 cells and the normal one 2.
            Assert.Equal(tilt ? 3 : 2, table.Find("Header").childCount);
            Assert.Contains("Session results", Support.Log);
            Assert.DoesNotContain(Support.Log, l => l.Contains("NullReferenceException"));
            // The " ; " lines appear only in tilt mode, one per head angle.
            Assert.Equal(tilt ? 2 : 0, Support.Log.Count(l => l.EndsWith(" ; ")));
        }

        [Theory]
        [InlineData(90f, 90f)]
        [InlineData(-90f, -90f)]
        [InlineData(91f, -89f)]
        [InlineData(-91f, 89f)]
        public void AnswersAreFoldedIntoMinus90To90(float rod, float kept)
        {
            var test = Run(0, "{\"angles\":[0,0]}");
            // The pivot turns the opposite way, so −rod on z reads as a rod angle of rod.
            test.RodPivot.localEulerAngles = new Vector3(0, 0, -rod);
            Key("space");
            // Beyond ±90 the answer is folded by 180, so 91 gives −89 and −91 gives 89; ±90 are
            // kept.
            Assert.Equal(kept, test.resultsContainer.results[0].rodAngle, 3);
        }

        [Theory]
        [InlineData(0f, -1)]
        [InlineData(5f, 1)]
        [InlineData(-5f, -1)]
        public void SetRodAngleTurnsNegativeForZero(float angle, int direction)
        {
            // A bare component with only its rod pivot set.
            var test = new GameObject("Test").AddComponent<SubjectiveVerticalRotation>();
            test.RodPivot = (RectTransform)Ui.Go("RodPivot").transform;
            // SetRodAngle returns the turning direction: 1 for positive angles, and −1 for
            // negative ones and for 0.
            Assert.Equal(direction, Call<int>(test, "SetRodAngle", angle));
            Assert.Equal(angle, test.GetRodAngle(), 3);
        }

        [Theory]
        [InlineData(190f, -170f)]
        [InlineData(180f, -180f)]
        [InlineData(179f, 179f)]
        [InlineData(540f, -180f)]
        [InlineData(-190f, -190f)]
        public void ParseAngleMapsBelow180(float angle, float parsed)
        {
            // Angles at or above 180 are brought down by turns of 360 into [−180, 180), so 540
            // gives −180; negative angles, even −190, pass unchanged.
            Assert.Equal(parsed, Call<float>(new GameObject("UI").AddComponent<UIManager>(), "ParseAngle", angle));
        }

        [Theory]
        [InlineData(22f, "<color=#00ff00>22.0</color>")]
        [InlineData(18f, "<color=#00ff00>18.0</color>")]
        [InlineData(22.5f, "<color=#ff0000>22.5</color>")]
        public void ColoredAngleIsGreenUpToTheTolerance(float angle, string text)
        {
            // The angle is green within 2 of 20, both ends included, and 22.5 is red; F1 gives one
            // decimal.
            Assert.Equal(text, Call<string>(new GameObject("UI").AddComponent<UIManager>(), "ColoredAngleToString", angle, 20f, 2f, "F1"));
        }
    }
}
