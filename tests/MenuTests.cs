/*
 * Drives the menu scene with Commands.Run strings that toggle, type into or click named widgets,
 * and with direct InputField edits. It then checks what MeasuresBlock, UIManagerMenu and
 * Variables.Instance hold after a few frames. Patient-manager values are injected by calling
 * Communication's non-public SetParameterType through reflection and then invoking its events.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Player;
using Solvira.PatientManager;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Starts the default project and runs two frames before looking up the MeasuresBlock.
        /// </summary>
        static MeasuresBlock StartMenu()
        {
            Support.Start(Support.Project());
            Support.Frames(2);
            return Object.FindObjectOfType<MeasuresBlock>();
        }

        /// <summary>
        /// Collects the measure fields of every container, in container order.
        /// </summary>
        static InputField[] Fields(MeasuresBlock block) =>
            block.elementsContainers.SelectMany(c => c.GetComponentsInChildren<InputField>()).ToArray();

        [Fact]
        public void MenuWritesItsWidgetsIntoVariables()
        {
            var block = StartMenu();
            Commands.Run("toggle Toggle_MeasureMode off");
            Commands.Run("toggle Toggle_Asservissement on");
            Commands.Run("toggle Toggle_Inclinaison on");
            Support.Frames(1);
            Commands.Run("type InputField_HeadAngle1 15");
            // Comma decimals such as "-12,5" and "6,5" are read as -12.5 and 6.5.
            Commands.Run("type InputField_HeadAngle2 -12,5");
            Commands.Run("type Slider_Tolerence/Value 6,5");
            Commands.Run("click Toggle_RodImage2");
            Support.Frames(1);
            // Setting text does not raise onEndEdit, so the handler is invoked by hand. Afterwards
            // the field shows "12.5" with a dot.
            var second = Fields(block)[1];
            second.text = "12,5";
            second.onEndEdit.Invoke(second.text);
            Support.Frames(2);

            var v = Variables.Instance;
            Assert.Equal(Variables.Modes.HORIZONTAL, v.currentMode);
            Assert.True(v.asservissement);
            Assert.True(v.modeInclinaison);
            Assert.Equal(new[] { 15f, -12.5f }, v.headAngles);
            Assert.Equal(6.5f, v.headAngleTolerance);
            Assert.Equal(2, v.imageIndex);
            // Only the second of the four angles was set.
            Assert.Equal(new[] { 0f, 12.5f, 0f, 0f }, v.angles);
            Assert.Equal("12.5", Fields(block)[1].text);
            Assert.Equal(new Vector3(0, 0, 270), Object.FindObjectOfType<UIManagerMenu>().Transform_RodImages[0].localEulerAngles);

            Commands.Run("click Button_Start");
            Support.Frames(2);
            // Start removes the menu, but the same Variables instance stays with its angles.
            Assert.Null(Object.FindObjectOfType<UIManagerMenu>());
            Assert.Same(v, Variables.Instance);
            Assert.Equal(new[] { 0f, 12.5f, 0f, 0f }, Variables.Instance.angles);
        }

        [Fact]
        public void MeasuresStayBetweenFourAndTwentyFourInPairs()
        {
            var block = StartMenu();
            // Removing at 4 fields keeps 4 and disables Remove, and Add brings the count to 6.
            Commands.Run("click Button_Remove");
            Support.Frames(1);
            Assert.Equal(4, Fields(block).Length);
            Assert.False(block.button_Remove.interactable);
            Commands.Run("click Button_Add");
            Support.Frames(1);
            Assert.Equal(6, Fields(block).Length);
            Assert.Equal("6", block.inputFieldCount.text);
            // 15 rounds down to 14, which are spread 6, 6 and 2 over the first three containers.
            Commands.Run("type InputField_MeasuresCount 15");
            Support.Frames(1);
            Assert.Equal(14, Fields(block).Length);
            Assert.Equal(new[] { 6, 6, 2 }, block.elementsContainers.Take(3).Select(c => c.GetComponentsInChildren<InputField>().Length));
            Assert.Equal(6, block.elementsContainers[2].childCount);
            Assert.Equal(3, block.RandomButton.GetSiblingIndex());
            // 99 is capped at 24, which disables Add and leaves 24 angles in Variables.
            Commands.Run("type InputField_MeasuresCount 99");
            Support.Frames(2);
            Assert.Equal(24, Fields(block).Length);
            Assert.False(block.button_Add.interactable);
            Assert.Equal(24, Variables.Instance.angles.Count);
        }

        [Fact]
        public void ParametersFromThePatientManagerFillTheMenu()
        {
            var block = StartMenu();
            GPv3.Initialize(true);
            // Reflection is needed because SetParameterType is not public.
            var setType = typeof(Communication).GetMethod("SetParameterType", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var item in JsonDocument.Parse("{\"angles\":[-20,20,-10,10,5,-5],\"inclinaisonMode\":true,\"headAngles\":[20,-12.5]}").RootElement.EnumerateObject())
                setType.Invoke(null, new object[] { item.Name, item.Value });
            Communication.OnInitialization.Invoke();
            Support.Frames(2);

            // Fields show each angle with one decimal.
            Assert.Equal(new[] { "-20.0", "20.0", "-10.0", "10.0", "5.0", "-5.0" }, Fields(block).Select(f => f.text));
            Assert.Equal(new[] { -20f, 20, -10, 10, 5, -5 }, Variables.Instance.angles);
            Assert.True(Object.FindObjectOfType<UIManagerMenu>().Toggle_Inclinaison.isOn);
            Assert.Equal(new[] { 20f, -12.5f }, Variables.Instance.headAngles);
            Assert.False(Commands.Find("Variables").transform.Find("WaitingPanel").gameObject.activeSelf);

            // A later modes value of 1 with OnParametersUpdate switches to HORIZONTAL and turns
            // the measure-mode toggle off.
            setType.Invoke(null, new object[] { "modes", JsonDocument.Parse("1").RootElement });
            Communication.OnParametersUpdate.Invoke();
            Support.Frames(2);
            Assert.Equal(Variables.Modes.HORIZONTAL, Variables.Instance.currentMode);
            Assert.False(Object.FindObjectOfType<UIManagerMenu>().Toggle_MeasureMode.isOn);
        }

        /// <summary>
        /// Text that does not parse, including empty text, gives 24, 1 is raised to the minimum of
        /// 4, and 9 rounds down to 8.
        /// </summary>
        [Theory]
        [InlineData("many", 24)]
        [InlineData("", 24)]
        [InlineData("1", 4)]
        [InlineData("9", 8)]
        public void CountFieldRoundsDownToPairsAndBadTextGivesTheMost(string text, int expected)
        {
            var block = StartMenu();
            Commands.Run("type InputField_MeasuresCount " + text);
            Support.Frames(1);
            Assert.Equal(expected, Fields(block).Length);
            Assert.Equal(expected.ToString(), block.inputFieldCount.text);
        }

        [Fact]
        public void SpecialRandomGivesEachValueAndItsNegativeOnce()
        {
            var block = StartMenu();
            Commands.Run("type InputField_MeasuresCount 24");
            Support.Frames(1);
            Commands.Run("click Button_Random");
            // Fields show a dot as the decimal separator, so parsing uses the invariant culture.
            var values = Fields(block).Select(f => float.Parse(f.text, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var first = values.Take(12).ToArray();
            Assert.Equal(12, first.Distinct().Count());
            Assert.All(first, x => Assert.True(Mathf.Abs(x) >= 5 && Mathf.Abs(x) <= 45 && x % 5 == 0));
            // The last 12 fields hold exactly the negatives of the first 12, in any order.
            Assert.Equal(first.Select(x => -x).OrderBy(x => x), values.Skip(12).OrderBy(x => x));
        }
    }
}
