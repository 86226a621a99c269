/*
 * Tests for the device-settings and common-settings files: reading, recovering and completing the
 * device file, and applying language, units and date formats. The constructor clears the device
 * file and its .tmp and .old copies and drops the singleton, so each test's first read of
 * DeviceSettings.Singleton loads the file as that test wrote it. Tests that change
 * CommonSettings.Singleton put the changed values back in a finally block, because the singleton
 * outlives the test. Saved files are checked through Encryption.Decrypt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The device settings file in the local folder. Its ".tmp" and ".old" copies sit beside it
        /// under the same name plus the suffix.
        /// </summary>
        static string Devices => FileLoader.SolviraLocalFolder + "/devices.settings";

        public SettingsTests()
        {
            Support.Start(Support.Project());
            // The empty suffix deletes the main file itself.
            foreach (var f in new[] { "", ".tmp", ".old" }) File.Delete(Devices + f);
            DeviceSettings.Singleton = null;
        }

        /// <summary>
        /// Reading the getter after clearing it loads the file again, and the log checks after
        /// Reload depend on that.
        /// </summary>
        static void Reload() { DeviceSettings.Singleton = null; _ = DeviceSettings.Singleton; }

        [Fact]
        public void AFileWrittenThenCorruptedIsRecovered()
        {
            Reload();
            DeviceSettings.Singleton.room.ceilingHeight = 2.5f;
            FileLoader.SaveDeviceSettings();
            // The saved file does not show the field name in clear text; decrypting it does, as
            // 549 shows.
            Assert.DoesNotContain("ceilingHeight", File.ReadAllText(Devices));
            File.Copy(Devices, Devices + ".old");
            File.WriteAllText(Devices, "unreadable");
            Reload();
            Assert.Equal(2.5f, DeviceSettings.Singleton.room.ceilingHeight);
            Assert.Contains(Support.Log, l => l.Contains("imported from old file"));
            // The .old copy is removed once it has been imported.
            Assert.False(File.Exists(Devices + ".old"));
            // The main file is written again from the imported values, encrypted.
            Assert.Contains("ceilingHeight", Encryption.Decrypt(File.ReadAllText(Devices)));
        }

        [Theory]
        [InlineData(".tmp", "imported from tmp file")]
        [InlineData(".old", "imported from old file")]
        [InlineData(null, "Unabled to import file")]
        public void ACorruptedFileFallsBackToItsCopies(string copy, string logged)
        {
            File.WriteAllText(Devices, "unreadable");
            if (copy != null)
                File.WriteAllText(Devices + copy, Encryption.Encrypt("{\"devices\":{\"steeringWheel\":\"\",\"forcePlate\":\"amti\",\"dynamicPlatform\":\"none\"},"
                    + "\"KFORCE\":{\"leftBaseline\":{\"frontLeft\":1,\"frontRight\":2,\"rearLeft\":3,\"rearRight\":4},\"rightBaseline\":{\"frontLeft\":1,\"frontRight\":2,\"rearLeft\":3,\"rearRight\":4}},"
                    + "\"room\":{\"ceilingHeight\":2.2},\"research\":{\"researchImpulsionDevice\":\"\"}}"));
            Reload();
            Assert.Contains(Support.Log, l => l.Contains(logged));
            // AMTI comes from the copy; with no copy, the settings fall back to their default
            // KFORCE_PLATES.
            Assert.Equal(copy != null ? ForcePlateDevice.AMTI : ForcePlateDevice.KFORCE_PLATES, DeviceSettings.GetForcePlateDevice());
            if (copy != null) Assert.False(File.Exists(Devices + copy));
            // Either way the main file is rewritten as encrypted JSON.
            Assert.StartsWith("{", Encryption.Decrypt(File.ReadAllText(Devices)));
        }

        [Fact]
        public void APartialFileIsCompletedAndSavedBack()
        {
            // The partial file is plain JSON and not encrypted, and it is still read.
            File.WriteAllText(Devices, "{\"devices\":{\"steeringWheel\":\"\",\"forcePlate\":\"none\",\"dynamicPlatform\":\"motionsystem\"}}");
            Reload();
            Assert.Equal(ForcePlateDevice.NONE, DeviceSettings.GetForcePlateDevice());
            // −1 is the default ceiling height when the file has no room section.
            Assert.Equal(-1, DeviceSettings.Singleton.room.ceilingHeight);
            string saved = Encryption.Decrypt(File.ReadAllText(Devices));
            Assert.Contains("\"motionsystem\"", saved);
            // The saved file has all sections, including ones the partial file lacked.
            Assert.Contains("\"researchImpulsionDevice\"", saved);
        }

        [Fact]
        public void TheLanguageGoesToI2TheCultureAndTheDisplayNames()
        {
            string common = FileLoader.SolviraDataFolder + "/common.settings";
            File.WriteAllText(common, "{\"localization\":{\"language\":\"fr\",\"dateFormat\":\"ymd\"}}");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                CommonSettings.Singleton = null;
                Assert.Equal(Language.FR, CommonSettings.GetLanguage());
                Assert.Equal("French", I2.Loc.LocalizationManager.CurrentLanguage);
                // The French setting does not change the culture: it becomes en-US, although the
                // thread was set to fr-FR.
                Assert.Equal("en-US", CultureInfo.CurrentCulture.Name);
                Assert.Contains("\"unitSystem\": \"metric\"", Encryption.Decrypt(File.ReadAllText(common)));
                GPv3.Initialize(true);
                Assert.Equal("Vitesse de rotation", GPv3.GetName("rotationSpeed"));
                Assert.Equal("Angles", GPv3.GetName("angles"));
            }
            finally
            {
                // Deleting the file and reloading the singleton brings back the defaults for the
                // other tests.
                File.Delete(common);
                CommonSettings.Singleton = null;
                _ = CommonSettings.Singleton;
                GPv3.Initialize(true);
            }
        }

        [Theory]
        [InlineData("metric", Units.Length_m, 1.5f, 1.5f, "1.50 m")]
        [InlineData("metric", Units.Mass_kg, 2f, 2f, "2.00 kg")]
        [InlineData("imperial", Units.Length_m, 1f, 3.28084f, "3 ft 3.37 inch")]
        [InlineData("imperial", Units.Length_cm, 100f, 3.28084f, "3 ft 3.37 inch")]
        [InlineData("imperial", Units.Length_km, 5f, 3.10686f, "3.11 miles")]
        [InlineData("imperial", Units.Mass_kg, 2f, 4.40924f, "4.41 lbs")]
        [InlineData("imperial", Units.Speed_ms, 1f, 3.28084f, "3.28 ft/s")]
        [InlineData("imperial", Units.Angle, 12f, 12f, "12.00°")]
        public void UnitsFollowTheUnitSystem(string system, Units unit, float value, float shown, string text)
        {
            CommonSettings.Singleton.localization.unitSystem = system;
            try
            {
                // Worked number: 1 m is 3.28084 ft, shown as 3 ft and 0.28084 × 12 ≈ 3.37 inch.
                // The second check converts the shown value back to the input.
                Assert.Equal(shown, Conversion.ConvertToCurrentUnitSystem(value, unit), 3);
                Assert.Equal(value, Conversion.ConvertFromCurrentUnitSystem(shown, unit), 3);
                Assert.Equal(text, Conversion.ConvertToCurrentUnitSystemToString(value, unit, 2));
            }
            finally { CommonSettings.Singleton.localization.unitSystem = "metric"; }
        }

        [Theory]
        [InlineData("dmy", "14/03/2024", "14/03/2024 - 15:04:05")]
        [InlineData("mdy", "03/14/2024", "03/14/2024 - 03:04:05 PM")]
        [InlineData("ymd", "2024/03/14", "2024/03/14 - 03:04:05 PM")]
        [InlineData("other", "14/03/2024", "14/03/2024 - 15:04:05")]
        public void DatesFollowTheDateFormat(string format, string date, string dateAndHour)
        {
            CommonSettings.Singleton.localization.dateFormat = format;
            CommonSettings.SetI2Language();
            try
            {
                var when = new DateTime(2024, 3, 14, 15, 4, 5);
                Assert.Equal(date, Conversion.DateToString(when));
                // dmy and unknown formats show a 24-hour time, while mdy and ymd show a 12-hour
                // time with PM.
                Assert.Equal(dateAndHour, Conversion.DateAndHourToString(when));
            }
            finally { CommonSettings.Singleton.localization.dateFormat = "dmy"; }
        }
    }
}
