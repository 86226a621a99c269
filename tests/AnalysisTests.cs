// The platform panel, the posturographic analysis and its PDF report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf.IO;
using Player;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.Analysis;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.Device.Platform.Internal.UI;
using Solvira.PatientManager.Settings;
using Solvira.Tools;
using UnityEngine;
using Xunit;
using PanelManager = Solvira.Device.Platform.Internal.UI.UIManager;

namespace Tests
{
    /// <summary>
    /// Each test starts a fresh project through Support.Start and drives the app by running frames
    /// with Support.Frames. Private manager fields are reached through reflection.
    /// </summary>
    public class AnalysisTests
    {
        /// <summary>A force plate that reports the state, centre of pressure and weight a test gives it.</summary>
        public class Plate : ForcePlateDevice_Base
        {
            /// <summary>
            /// Starts disconnected, so the plate only counts as running once a test sets state to
            /// Running.
            /// </summary>
            public State state = State.Disconnected;
            public Vector2 cop;
            public float weight = 70;
            public int tares;
            public override State GetState() => state;
            public override Vector2 GetCoP() => cop;
            /// <summary>
            /// The real centre of pressure is the reported one times 100, so the recording test's
            /// circle of radius 0.2 becomes one of radius 20.
            /// </summary>
            public override Vector2 GetRealCoP() => cop * 100;
            public override float GetWeight() => weight;
            /// <summary>
            /// Counts calls so a test can tell whether a tare request reached the plate.
            /// </summary>
            public override void Tare() => tares++;
        }

        /// <summary>Starts a project with these platform usages; the selected force plate is the test's.</summary>
        static Plate Start(Usage staticVR, Usage motionVR = Usage.Disabled, Usage motionVRPlus = Usage.Disabled)
        {
            Support.Start(Support.Project(p =>
            {
                // The usages go into the first project's packageData as the enum's integer values,
                // inside the edit that Support.Project applies before Support.Start.
                var d = (JObject)p["projects"][0]["packageData"];
                d["staticVR_usage"] = (int)staticVR; d["motionVR_usage"] = (int)motionVR; d["motionVRplus_usage"] = (int)motionVRPlus;
            }));
            SolviraPackage.s_debugMode = true;
            DeviceSettings.Singleton.devices.forcePlate = "kforce_plates";
            var plate = new GameObject("Plate").AddComponent<Plate>();
            // The manager's private device list is read by reflection, and its first entry is
            // swapped for the new plate so the manager reads state, CoP and weight from it. The
            // list needs at least one entry, or the assignment throws ArgumentOutOfRangeException.
            var plates = (List<ForcePlateDevice_Base>)typeof(StaticVR_Manager).GetField("forcePlateDevices", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(StaticVR_Manager.Instance);
            plates[0] = plate;
            return plate;
        }

        [Fact]
        public void PanelShowsItsBlocksByUsageAndStateAndSlidesOpen()
        {
            var plate = Start(Usage.Optionnal);
            Support.Frames(2);
            var ui = UnityEngine.Object.FindObjectOfType<PanelManager>();
            // The motion platforms Disabled (0, as shipped) have no block.
            string Shown() => string.Join(",", new[] { ui.StaticVRBlock, ui.MotionVRBlock, ui.MotionVRPlusBlock, ui.AnalysisBlock, ui.SubPanel }.Where(b => b.activeSelf).Select(b => b.name));
            // With StaticVR optional and the plate disconnected, only the StaticVR block is
            // active. The analysis block and sub-panel are still hidden.
            Assert.Equal("StaticVRBlock", Shown());

            plate.state = State.Running;
            Support.Frames(1);
            // A running plate adds the analysis block and opens the sub-panel. The sub-panel shows
            // only its StaticVR and analysis parts, since both motion platforms are disabled.
            Assert.Equal("StaticVRBlock,AnalysisBlock,SubPanel", Shown());
            Assert.True(ui.SubPanel_StaticVRBlock.activeSelf && ui.SubPanel_AnalysisBlock.activeSelf && !ui.SubPanel_MotionVRBlock.activeSelf);

            var main = (RectTransform)ui.MainPanel.transform;
            // Closed, the main panel sits at x 512; open, it sits at 0.
            Assert.Equal(512, main.anchoredPosition.x);
            Commands.Click(Commands.Find("OpenCloseButton"));
            // Two frames of 0.05 s leave the slide part way: after 0.1 s the panel is strictly
            // between closed and open, while the arrow has already turned to 0°. Three more
            // frames, 0.25 s in all, finish the slide.
            Support.Frames(2, 0.05f);
            Assert.InRange(main.anchoredPosition.x, 1, 511);
            Assert.Equal(0, ui.ButtonArrowImage.localEulerAngles.z, 3);
            Support.Frames(3, 0.05f);
            Assert.Equal(0, main.anchoredPosition.x);
            Assert.True(ui.isOpened);
        }

        /// <summary>
        /// A sway path sampled every 20 ms from 2024-01-01: an ellipse of half-axes 40 and 10 mm,
        /// turned by 30° around (50, 30) mm, all times scale, run hz times a second; CoG is the
        /// real one in metres.
        /// </summary>
        static List<RecordedData> Sway(int count, float hz = 2, float scale = 1) => Enumerable.Range(0, count).Select(i =>
        {
            // a is the phase at time i·0.02 s; c and s are cos 30° and sin 30°, the ellipse's
            // tilt.
            float a = 2 * Mathf.PI * hz * i * 0.02f, c = Mathf.Cos(Mathf.PI / 6), s = Mathf.Sin(Mathf.PI / 6);
            // The point (40 sin a, 10 cos a) is turned by 30° and moved to (50, 30). At i = 0, a =
            // 0, so real = (50 − 10·0.5, 30 + 10·0.866) = (45, 38.66) mm.
            var real = scale * new Vector2(50 + 40 * c * Mathf.Sin(a) - 10 * s * Mathf.Cos(a), 30 + 40 * s * Mathf.Sin(a) + 10 * c * Mathf.Cos(a));
            // The CoG field gets the position in metres (real / 1000) and the real CoG field gets
            // the millimetres; every sample has position (0, 1.8, 0) and identity rotation.
            return new RecordedData(new DateTime(2024, 1, 1).AddMilliseconds(20 * i), true, real / 1000, real, false, new LogicalModifiers(0, 0, 0), false, 0, new Vector3(0, 1.8f, 0), Quaternion.identity);
        }).ToList();

        static AnalysisResult Computed(List<RecordedData> data)
        {
            // Each sample is fed in order to UpdateSimpleResults, then the whole list goes once to
            // ComputeAdvancedResults, so one result carries both kinds of values.
            var result = new AnalysisResult();
            data.ForEach(result.UpdateSimpleResults);
            result.ComputeAdvancedResults(data);
            return result;
        }

        [Fact]
        public void KnownPathGivesItsLengthDurationAmplitudeFrequencyAndEllipse()
        {
            var result = Computed(Sway(500));
            // 500 samples 20 ms apart span 499 × 0.02 = 9.98 s.
            Assert.Equal(9.98f, result.duration, 3);
            // 19.96 turns of an ellipse whose perimeter is π(3(a+b) − √((3a+b)(a+3b))) = 171.56 mm.
            Assert.InRange(result.length, 0.99f * 19.96f * 171.56f, 19.96f * 171.56f);
            // Bounds start at the origin: x runs over 15..85 mm, y over 8.2..51.8 mm.
            Assert.InRange(result.amplitude.x, 84.5f, 85f);
            Assert.InRange(result.amplitude.y, 51.3f, 51.8f);
            Assert.InRange(result.mainFrequency, 1.99f, 2.02f);
            // A weak sway is found as well: 3 mm, 3 times a second.
            Assert.InRange(Computed(Sway(500, 3, 3 / 40f)).mainFrequency, 2.98f, 3.02f);
            // Semi-axes √(4.6·Var(offset)), with Var(r·sin) = r²/2: area π·2.3·40·10.
            Assert.InRange(result.confidenceEllipseRealArea, 0.98f * 2890.3f, 1.03f * 2890.3f);
            // The graph texture is 1024 pixels wide and indexed row by row, so this is the pixel
            // at x 535, y 532, which the drawn path must have painted.
            Assert.NotEqual(Color.white, result.statokinesigramGraphTexture.array[535 + 532 * 1024]);
        }

        /// <summary>
        /// Each call gives a new file name under the temp folder, so reports from different tests
        /// do not share a file.
        /// </summary>
        static string Pdf() => Path.Combine(Path.GetTempPath(), "svv-tests", Guid.NewGuid().ToString("N") + ".pdf");

        [Fact]
        public void ReportWritesOnePdfPagePerCameraThenQuitsWhenShuttingDown()
        {
            var plate = Start(Usage.Optionnal);
            plate.state = State.Running;
            Support.Frames(2);
            Commands.Click(Commands.Find("StartRecordingButton"));
            foreach (var i in Enumerable.Range(0, 80))
            {
                // The CoP goes round a circle of radius 0.2, moving 0.3 rad per frame, so each
                // sample differs from the one before.
                plate.cop = new Vector2(Mathf.Sin(i * 0.3f), Mathf.Cos(i * 0.3f)) * 0.2f;
                // Sleeping 2 ms keeps samples more than a millisecond apart; samples closer than
                // that count as repeats, as the theory below shows.
                System.Threading.Thread.Sleep(2);
                Support.Frames(1);
            }
            string pdf = Pdf();
            // The report's file panel takes its answer from the console: the PDF path, then a
            // newline.
            Console.SetIn(new StringReader(pdf + "\n"));
            // Quitting during a recording is held back, so the state is still Recording right
            // after. The app quits only after the report is written, which the loop polls for up
            // to 20 s.
            Application.Quit();
            Assert.Equal(Analysis_Manager.State.Recording, Analysis_Manager.GetState());
            var end = DateTime.Now.AddSeconds(20);
            while (!Engine.HasQuit && DateTime.Now < end) { Support.Frames(1); System.Threading.Thread.Sleep(10); }
            Assert.True(Engine.HasQuit);
            // The PDF holds one page per camera, two in all.
            Assert.Equal(2, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);
            var report = UnityEngine.Object.FindObjectOfType<Atom_PosturographicReport>();
            Assert.Equal("39.92", report.DataText.text.Split('\n')[4]);
            Assert.Equal(1024, report.FrequencyGraphImage.texture.width);
        }

        [Fact]
        public void RecordingStopsAt300sAndUnder64SamplesSkipsTheExport()
        {
            var plate = Start(Usage.Optionnal);
            plate.state = State.Running;
            Support.Frames(2);
            bool exported = false;
            // Replacing the callback shows whether a result ever reaches export.
            Analysis_Manager.Instance.computedResultCallback = r => exported = true;
            Analysis_Manager.StartRecording();
            Support.Frames(3);
            var record = typeof(Analysis_Manager).GetField("_analysisRecord", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Analysis_Manager.Instance);
            // The plate's CoP stays at zero, so every sample after the first is a repeat and is
            // not kept, leaving one.
            Assert.Equal(1, ((AnalysisRecord)record).Count);
            // Backdating the private start date by 300 s puts the recording at its limit, so the
            // next frame stops it and moves to Computing.
            record.GetType().GetField("_startDate", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(record, DateTime.Now.AddSeconds(-300));
            Support.Frames(1);
            Assert.Equal(Analysis_Manager.State.Computing, Analysis_Manager.GetState());
            // Waits up to 500 frames, 2 ms apart, for the computation to end.
            for (int i = 0; i < 500 && Analysis_Manager.GetState() != Analysis_Manager.State.Waiting; i++) { System.Threading.Thread.Sleep(2); Support.Frames(1); }
            // One sample is under the 64 needed, so the export is skipped: the callback is not
            // called and no frequency graph is made.
            Assert.Contains(Support.Log, l => l.Contains("Exportation skipped"));
            Assert.False(exported);
            Assert.Null(Analysis_Manager.GetResult().frequencyGraphTexture);
        }

        [Fact]
        public void OverLongRecordingIsCroppedTo16384Samples()
        {
            // 16385 samples are one over the limit, and the extra last one is moved far away to
            // (1000, 1000) mm. The area still matches that of 16384 samples, so that last sample
            // is left out.
            var data = Sway(16385);
            data[^1].staticVRRealCoG = new Vector2(1000, 1000);
            Assert.Equal(Computed(Sway(16384)).confidenceEllipseRealArea, Computed(data).confidenceEllipseRealArea);
            // The sample rate stays that of the whole recording.
            Assert.InRange(Computed(Sway(20000)).mainFrequency, 1.99f, 2.02f);
        }

        [Fact]
        public void TwoSamplesAtOneTimeLeaveTheAngularSpeedFinite()
        {
            var data = Sway(3);
            // Two samples share a timestamp, a zero time step, which must not make the angular
            // speed infinite or NaN.
            data[1].date = data[0].date;
            var result = new AnalysisResult();
            data.ForEach(result.UpdateSimpleResults);
            Assert.True(float.IsFinite(result.angularSpeed) && result.angularSpeed > 0);
        }

        [Theory]
        [InlineData(0.5, 1, 0, 0, true)]
        [InlineData(10, 0.0005f, 0, 0, true)]
        [InlineData(10, 0.01f, 0, 0, false)]
        [InlineData(10, 0, 0.01f, 0, false)]
        [InlineData(10, 0, 0, 0.01f, false)]
        public void SamplesAreRepeatsWithinOneMillisecondOrTheTolerances(double ms, float cog, float modifier, float surge, bool repeat)
        {
            var a = Sway(1)[0];
            // b comes ms after a, and only its CoG x, first modifier and surge vary between rows;
            // its real CoG (99, 99) and position (1, 1, 1) always differ from a's. Row 1: 0.5 ms
            // apart is a repeat even with the CoG 1 away. Row 2: a 0.0005 CoG shift at 10 ms is
            // within tolerance. Rows 3 to 5: 0.01 in any one field is not, and real CoG and
            // position make no difference.
            var b = new RecordedData(a.date.AddMilliseconds(ms), true, a.staticVRCoG + Vector2.right * cog, Vector2.one * 99, false, new LogicalModifiers(modifier, 0, 0), false, surge, Vector3.one, Quaternion.identity);
            Assert.Equal(repeat, a.EqualsApproximatly(b));
            var record = new AnalysisRecord();
            // Two back-to-back samples that differ only in real CoG are kept as one entry.
            record.Record(true, Vector2.zero, Vector2.zero, false, new LogicalModifiers(0, 0, 0), false, 0, Vector3.zero, Quaternion.identity);
            record.Record(true, Vector2.zero, Vector2.one, false, new LogicalModifiers(0, 0, 0), false, 0, Vector3.zero, Quaternion.identity);
            Assert.Equal(1, record.Count);
        }

        [Theory]
        [InlineData("waiting", true)]
        [InlineData("recording", false)]
        [InlineData("computing", false)]
        [InlineData("exporting", false)]
        [InlineData("cancelled", true)]
        public void QuitIsAllowedOnlyWithNoAnalysisPending(string state, bool allowed)
        {
            Start(Usage.Optionnal);
            Support.Frames(2);
            // The exporting case answers the file panel with a PDF path; every other case answers
            // with an empty line.
            Console.SetIn(new StringReader(state == "exporting" ? Pdf() + "\n" : "\n"));
            if (state == "recording" || state == "computing") Analysis_Manager.StartRecording();
            if (state == "computing") Analysis_Manager.StopRecording();
            // Handing a computed result to the callback leads to the file panel; with the empty
            // answer, the cancelled case ends with quitting allowed again.
            if (state == "exporting" || state == "cancelled") Analysis_Manager.Instance.computedResultCallback(Computed(Sway(100)));
            Assert.Equal(allowed, Analysis_Manager.Instance.QuitAllowed(true));
        }

        [Fact]
        public void PopupsKeepTheirPriorityAndTareOnlyWhileRunning()
        {
            var plate = Start(Usage.Needed, Usage.Needed, Usage.Needed);
            plate.weight = 600;
            Support.Frames(2);
            var popups = UnityEngine.Object.FindObjectOfType<PopupsManager>();
            string Shown() => string.Join(",", popups.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name));
            // With all three platforms needed and the plate disconnected, only the StaticVR
            // connection popup shows, though the motion platforms are not connected either.
            Assert.Equal("ConnectionIssueStaticVR", Shown());
            // A needed MotionVR still searching blocks the start; an optional one doesn't.
            var blocked = UnityEngine.Object.FindObjectOfType<StartButtonBlocker>().transform.GetChild(0).gameObject;
            Assert.True(blocked.activeSelf);
            popups.Tare();
            // A tare asked while the plate is not running does not reach it.
            Assert.Equal(0, plate.tares);

            plate.state = State.Running;
            Support.Frames(1);
            // Once the plate runs, the 600 kg reading raises the tare popup beside the next
            // connection popup, MotionVR's.
            Assert.Equal("TareIssue,ConnectionIssueMotionVR", Shown());
            // The weight label shows two decimals followed by kg.
            Assert.Equal("600.00 kg", popups.WeightLabel.text);
            Commands.Click(Commands.Find("TareButton"));
            Assert.Equal(1, plate.tares);

            Projects.GetProject().PackageData.motionVR_usage = Usage.Optionnal;
            plate.weight = 70;
            Support.Frames(1);
            // Back at 70 kg and with MotionVR optional, the tare popup goes, MotionVRPlus's
            // connection popup takes the place, and the start blocker hides.
            Assert.Equal("ConnectionIssueMotionVRPlus", Shown());
            Assert.False(blocked.activeSelf);

            // An unassigned popup gives way to the next one.
            popups.ConnectionIssueStaticVR = null;
            Projects.GetProject().PackageData.motionVR_usage = Usage.Needed;
            Support.Frames(1);
            Assert.Equal("ConnectionIssueMotionVR", Shown());
        }

        [Theory]
        [InlineData(1, 1, 9)]
        [InlineData(0, 0, 4)]
        [InlineData(4, 4, 1)]
        [InlineData(-2, 5, 0)]
        public void ThreadTextureDrawsOnlyInsideItsBounds(int x, int y, int painted)
        {
            // A dot of size 1 paints a 3 × 3 square around its centre, keeping only pixels inside
            // the 4 × 4 texture. (1, 1) paints 9, the corner (0, 0) paints 4, and (4, 4), just
            // outside, still reaches (3, 3) for 1; (−2, 5) paints none.
            var texture = new AnalysisResult.ThreadTexture(4, 4, Color.white);
            texture.SetDot(x, y, Color.black, 1, false);
            Assert.Equal(painted, texture.array.Count(c => c == Color.black));
        }
    }
}
