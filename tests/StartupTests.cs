/*
 * Checks which components starting the player on a copied project creates, and how the project
 * data steers it. Each test edits the projects JSON through Support.Project, which by default
 * gives every project a licence block with ID -1. It then starts the player with Support.Start,
 * finds the created components with FindObjectOfType, and runs frames to see whether the engine
 * quits. The last test reads Usage values from text through EnumParser.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Tracker;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Solvira.Tools;
using Solvira.Tools.LicenseManager.QLM;
using Solvira.Utility;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartupImportsWhatTheProjectAsksFor()
        {
            // Only the first project's StaticVR usage changes; the default licence block keeps the
            // LicenseManager out, and the start alone creates each other asserted component.
            Support.Start(Support.Project(p => p["projects"][0]["packageData"]["staticVR_usage"] = (int)Usage.Optionnal));
            Assert.Null(Object.FindObjectOfType<LicenseManager>());
            Assert.NotNull(Object.FindObjectOfType<StaticVR_Manager>());
            Assert.NotNull(Object.FindObjectOfType<TrackerManager>());
            Assert.NotNull(Object.FindObjectOfType<InGameConsole>());
            // The true argument includes inactive objects, so a panel that is created hidden still
            // counts.
            Assert.NotNull(Object.FindObjectOfType<FPSCounterPanel>(true));
            Assert.NotNull(Object.FindObjectOfType<QuitManager>());
            Assert.NotNull(Object.FindObjectOfType<UnityEngine.EventSystems.EventSystem>());
            Assert.Equal("[Solvira] Console", Object.FindObjectOfType<InGameConsole>().name);
            // With no licence check, three frames must leave the engine running.
            Support.Frames(3);
            Assert.False(Engine.HasQuit);
        }

        [Fact]
        public void ShippedProjectStopsAtTheLicenceCheck()
        {
            // With licence true the projects keep the licence data of the copied file, and the
            // LicenseManager quits the engine within three frames.
            Support.Start(Support.Project(licence: true));
            Assert.NotNull(Object.FindObjectOfType<LicenseManager>());
            Support.Frames(3);
            Assert.True(Engine.HasQuit);
        }

        [Fact]
        public void ImportSwitchesFollowTheProject()
        {
            Support.Start(Support.Project(p =>
            {
                var data = (JObject)p["projects"][0]["packageData"];
                data["tracker_enabled"] = false;
                data["FPSPanel_AllowPanelDisplay"] = false;
                data["limitedSession_AllowSessionDuration"] = false;
                data["shortcuts_displayShortcutPanel"] = false;
                // useSolviraLicenseKey stays false, but with ID 3 instead of the -1 that
                // Support.Project writes, a LicenseManager is created, as the next assert shows.
                p["projects"][0]["licenseData"] = new JObject { ["useSolviraLicenseKey"] = false, ["otherLicenseKey"] = new JObject { ["ID"] = 3 } };
            }));
            Assert.NotNull(Object.FindObjectOfType<LicenseManager>());
            // Each switch set false above leaves its component out; the StaticVR manager is absent
            // with staticVR_usage as the copied file has it.
            Assert.Null(Object.FindObjectOfType<TrackerManager>());
            Assert.Null(Object.FindObjectOfType<FPSCounterPanel>(true));
            Assert.Null(Object.FindObjectOfType<QuitManager>());
            Assert.Null(Object.FindObjectOfType<StaticVR_Manager>());
            Assert.Null(Object.FindObjectOfType<ShortcutsPanel>());
        }

        [Fact]
        public void ProjectIndexPicksTheExerciseAndABadIndexFallsBackToTheFirst()
        {
            // Index 2 picks the third project, the RFT one.
            Support.Start(Support.Project(p => p["currentProject"] = 2));
            Assert.Equal(Variables.Exercices.RFT, Variables.Instance.currentExercice);
            Assert.Equal("RFT", Projects.GetProject().BuildData.applicationName);
            // An explicit index past the list gives null, unlike the stored index below.
            Assert.Null(Projects.GetProject(7));
            // A stored index out of range falls back to project 0, VVS, and GetProjectIndex then
            // reports 0.
            Projects.Instance.currentProject = 9;
            Assert.Equal("VVS", Projects.GetProject().BuildData.applicationName);
            Assert.Equal(0, Projects.GetProjectIndex());
        }

        /// <summary>
        /// The rows show that lower case and the partial text "option" still match, and that
        /// unmatched text gives back the default passed as the second argument.
        /// </summary>
        [Theory]
        [InlineData("Optionnal", Usage.Optionnal)]
        [InlineData("needed", Usage.Needed)]
        [InlineData("option", Usage.Optionnal)]
        [InlineData("nothing like it", Usage.None)]
        public void EnumParserReadsProjectUsages(string text, Usage expected) =>
            Assert.Equal(expected, EnumParser.Parse(text, Usage.None));
    }
}
