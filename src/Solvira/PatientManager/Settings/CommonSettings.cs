/*
 * Holds the shared language, date-format and unit-system settings as a lazily loaded singleton,
 * and converts and formats measurements and dates according to them. The first read of Singleton,
 * or of any static getter, imports the settings through FileLoader, falls back to in-memory
 * defaults when that fails, and then pushes the language to I2 Localization. When started from
 * GPv2, the language is overridden by reading and decrypting that application's settings file,
 * found through a chain of path lookups. Conversion asks CommonSettings for the unit system or
 * date format on every call, so a changed setting applies to the next conversion.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;

namespace Solvira.PatientManager.Settings
{
    [Serializable]
    public class CommonSettings
    {

        [NonSerialized]
        private static CommonSettings _singleton;
        /// <summary>
        /// The getter runs LoadFromFile on every access, which returns the cached instance once it
        /// is set. The setter replaces the instance directly without re-applying the I2 language,
        /// and assigning null makes the next read import again.
        /// </summary>
        public static CommonSettings Singleton { get => LoadFromFile(); set => _singleton = value; }

        [SerializeField]
        [JsonProperty]
        public Localization localization;

        internal static CommonSettings LoadFromFile()
        {
            if (_singleton == null)
            {
                if (FileLoader.ImportCommonSettings(false))
                {
                    // On a successful import this log reads _singleton, so the import has to have
                    // assigned it by now, otherwise this line throws.
                    SolviraPackageDebug.Log("Settings imported !", _singleton.ToString(), "CommonSettings");
                } else
                {
                    // Defaults are kept in memory only; unlike DeviceSettings, nothing is saved
                    // here.
                    _singleton = new CommonSettings();
                    SolviraPackageDebug.LogWarning("Settings created from default !", _singleton.ToString(), "CommonSettings");
                }

                // Runs once per load. SetI2Language reads Singleton again, which re-enters
                // LoadFromFile but returns at once because _singleton is already set.
                SetI2Language();
            }

            return _singleton;
        }

        public static Language GetLanguage()
        {
            // Like the other two getters, this goes through Singleton, so the first call anywhere
            // triggers the file import.
            return Singleton.localization.GetLanguage();
        }

        public static DateFormat GetDateFormat()
        {
            return Singleton.localization.GetDateFormat();
        }

        public static UnitSystem GetUnitSystem()
        {
            return Singleton.localization.GetUnitSystem();
        }

        /// <summary>
        /// Newtonsoft runs this parameterless constructor before filling fields, so a JSON file
        /// without a localization object keeps these defaults.
        /// </summary>
        public CommonSettings()
        {
            localization = new Localization();
        }

        /// <summary>
        /// Forces the current thread's culture to en-US before choosing the language, so number and
        /// date formatting on this thread, such as Conversion's F formats and the '/' date
        /// separator, does not follow the OS locale.
        /// </summary>
        public static void SetI2Language()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            if (FileLoader.IsStartedFromGPv2)
            {
                // The detected language replaces whatever the settings file held, but only in
                // memory; it is not saved back here.
                Singleton.localization.language = GetGPv2Language();
                SolviraPackageDebug.LogWarning("Overrided language from GPv2 auto-detection !", _singleton.ToString(), "CommonSettings");
            }

            // Only FR selects French; EN and every other parsed value end up as English.
            switch (GetLanguage())
            {
                case Language.FR:
                    I2.Loc.LocalizationManager.CurrentLanguage = "French";
                    SolviraPackageDebug.Log("Language set to French", "", "CommonSettings");
                    break;
                case Language.EN:
                default:
                    I2.Loc.LocalizationManager.CurrentLanguage = "English";
                    SolviraPackageDebug.Log("Language set to English", "", "CommonSettings");
                    break;
            }

        }

        /// <summary>
        /// Returns a lower-case code in the same form as Localization.language: 'en' when no
        /// settings file is found, and 'fr' only when the decrypted text contains the word French
        /// anywhere. Read and decryption errors are not caught and propagate to the caller.
        /// </summary>
        private static string GetGPv2Language()
        {
            string settingsFile = GetGPv2SettingsFilePath();

            if(settingsFile == null)
            {
                return "en";
            }

            string text = Decrypt(System.IO.File.ReadAllText(settingsFile), "ENCRYPTION_KEY_PLACEHOLDER");
            if (text.Contains("French"))
            {
                return "fr";
            }

            return "en";
        }

        /// <summary>
        /// Builds Settings.json inside the data folder and returns null when either the folder or
        /// the file is missing.
        /// </summary>
        private static string GetGPv2SettingsFilePath()
        {
            string dataFolder = GetGPv2DataFolderPath();

            if (dataFolder != null)
            {
                string settingsFile = dataFolder + "/Settings.json";
                if (System.IO.File.Exists(settingsFile))
                {
                    return settingsFile;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Resolution order: a path written in GPData.path inside the install folder, used only if
        /// that directory exists; then the per-user LocalLow folder built from
        /// Environment.UserName; then null.
        /// </summary>
        private static string GetGPv2DataFolderPath()
        {
            string gpv2Folder = GetGPv2FolderPath();
            if (gpv2Folder != null)
            {
                string pathFile = gpv2Folder + "/GPData.path";
                if (System.IO.File.Exists(pathFile))
                {
                    // The file content is taken as-is for the path; if Directory.Exists rejects
                    // it, the lookup moves on to the default below.
                    var datafolder = System.IO.File.ReadAllText(pathFile);
                    if (System.IO.Directory.Exists(datafolder))
                    {
                        return datafolder;
                    }
                }
            }

            string defaultDataFolder = "C:/Users/" + Environment.UserName + "/AppData/LocalLow/Solvira/GPData";
            if (System.IO.Directory.Exists(defaultDataFolder))
            {
                return defaultDataFolder;
            }
            return null;
        }
        /// <summary>
        /// Looks for gp.lock in the folder above Application.dataPath, which in a standalone build
        /// is the folder holding the executable, and uses its content as the install path if that
        /// directory exists; otherwise it tries the fixed default install directory.
        /// </summary>
        private static string GetGPv2FolderPath()
        {
            string lockFile = Application.dataPath + "/../gp.lock";
            if (System.IO.File.Exists(lockFile))
            {
                var gpv2Path = System.IO.File.ReadAllText(lockFile);
                if (System.IO.Directory.Exists(gpv2Path))
                {
                    return gpv2Path;
                }
            }

            string gpv2Default = "C:\\Solvira\\Software\\GestionPatientV2";
            if (System.IO.Directory.Exists(gpv2Default))
            {
                return gpv2Default;
            }

            return null;
        }

        /// <summary>
        /// Reverses a Base64 plus AES encoding. Key and IV are both drawn from one
        /// Rfc2898DeriveBytes stream over the passphrase and ASCII salt: the first 32 bytes become
        /// a 256-bit key and the next 16 the IV, so the order of the two GetBytes calls matters.
        /// Null or empty input is returned unchanged; invalid Base64 throws FormatException.
        /// </summary>
        private static string Decrypt(string message, string encryptionKey)
        {
            if (String.IsNullOrEmpty(message))
            {
                return message;
            }
            byte[] encryptedBytes = Convert.FromBase64String(message);
            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                System.Security.Cryptography.Rfc2898DeriveBytes rfc2898DeriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(encryptionKey, System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                aes.Key = rfc2898DeriveBytes.GetBytes(32);
                aes.IV = rfc2898DeriveBytes.GetBytes(16);
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, aes.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                        // Closing the CryptoStream flushes the final block and strips padding
                        // before the memory stream is read; reading earlier would miss the last
                        // bytes.
                        cryptoStream.Close();
                    }
                    // The plaintext bytes are decoded as Windows code page 1252, not UTF-8.
                    message = System.Text.Encoding.GetEncoding(1252).GetString(memoryStream.ToArray());
                }
            }
            return message;
        }


        /// <summary>
        /// Reads through the static getters, so it reports the singleton's values rather than this
        /// instance's fields, and calling it can itself trigger the first load.
        /// </summary>
        public override string ToString()
        {
            return " - Language: " + GetLanguage().ToString()
                + "\n - DateFormat: " + GetDateFormat().ToString()
                + "\n - UnitSystem: " + GetUnitSystem().ToString();
        }

        /// <summary>
        /// Values are kept as lower-case strings and turned into enums only when read. JsonRequired
        /// makes Newtonsoft throw during deserialization when any of the three keys is missing from
        /// the JSON.
        /// </summary>
        [Serializable]
        public class Localization
        {
            [SerializeField]
            [JsonProperty, JsonRequired]
            public string language = "en";

            [SerializeField]
            [JsonProperty, JsonRequired]
            public string dateFormat = "dmy";

            [SerializeField]
            [JsonProperty, JsonRequired]
            public string unitSystem = "metric";

            /// <summary>
            /// The French default applies only when started from GPv2 and the OS language is
            /// French; otherwise 'en' stays.
            /// </summary>
            public Localization()
            {
                if(FileLoader.IsStartedFromGPv2 && Application.systemLanguage == SystemLanguage.French)
                {
                    language = "fr";
                }
            }

            /// <summary>
            /// Each getter passes its stored string to EnumParser.Parse along with EN, DMY or
            /// METRIC as the second argument.
            /// </summary>
            public Language GetLanguage()
            {
                return Solvira.Utility.EnumParser.Parse(language, Language.EN);
            }

            public DateFormat GetDateFormat()
            {
                return Solvira.Utility.EnumParser.Parse(dateFormat, DateFormat.DMY);
            }

            public UnitSystem GetUnitSystem()
            {
                return Solvira.Utility.EnumParser.Parse(unitSystem, UnitSystem.METRIC);
            }
        }
    }

    /// <summary>
    /// Values are passed in metric units and come back unchanged when the setting is metric; only
    /// the imperial setting changes numbers or text. Every method reads the current setting afresh,
    /// so results follow the setting at call time.
    /// </summary>
    public class Conversion
    {
        /// <summary>
        /// Feet per meter and inches per meter. The mile factor (1.60934 km per mile) and the mass
        /// factors (0.035274 oz per g, 2.20462 lb per kg) are written inline.
        /// </summary>
        public static float footConversion = 3.28084f;
        public static float inchConversion = 39.3701f;

        /// <summary>
        /// Under imperial, mm and cm are scaled to meters first, and every length up to meters
        /// comes back as decimal feet. km becomes miles, m/s becomes ft/s, km/h becomes mph, g
        /// becomes ounces and kg becomes pounds. Units without an imperial form, such as time or
        /// angles, pass through unchanged. Example: 1500 mm gives 1.5 m, and 1.5 × 3.28084 ≈ 4.92
        /// ft.
        /// </summary>
        public static float ConvertToCurrentUnitSystem(float value, Units unit)
        {
            var unitSystem = CommonSettings.GetUnitSystem();
            if (unitSystem == UnitSystem.METRIC)
            {
                return value;
            }

            // unitSystem == UnitSystem.IMPERIAL
            switch (unit)
            {
                case Units.Length_mm:
                    return DistanceConvertion_FromMetric(value / 1000.0f);

                case Units.Length_cm:
                    return DistanceConvertion_FromMetric(value / 100.0f);

                case Units.Length_m:
                    return DistanceConvertion_FromMetric(value);

                case Units.Length_km:
                    return value / 1.60934f;

                case Units.Speed_ms:
                    return value * footConversion;

                case Units.Speed_kmh:
                    return value / 1.60934f;

                case Units.Mass_g:
                    return value * 0.035274f;

                case Units.Mass_kg:
                    return value * 2.20462f;

                default:
                    return value;
            }
        }

        /// <summary>
        /// Inverse of ConvertToCurrentUnitSystem: a length input is decimal feet, turned into
        /// meters and then scaled to the requested metric unit. Example: 5 ft with Length_cm gives
        /// 5 / 3.28084 ≈ 1.524 m, times 100 ≈ 152.4 cm.
        /// </summary>
        public static float ConvertFromCurrentUnitSystem(float value, Units unit)
        {
            var unitSystem = CommonSettings.GetUnitSystem();
            if (unitSystem == UnitSystem.METRIC)
            {
                return value;
            }

            // unitSystem == UnitSystem.IMPERIAL
            switch (unit)
            {
                case Units.Length_mm:
                    return DistanceConvertion_FromImperial(value) * 1000.0f;

                case Units.Length_cm:
                    return DistanceConvertion_FromImperial(value) * 100.0f;

                case Units.Length_m:
                    return DistanceConvertion_FromImperial(value);

                case Units.Length_km:
                    return value * 1.60934f;

                case Units.Speed_ms:
                    return value / footConversion;

                case Units.Speed_kmh:
                    return value * 1.60934f;

                case Units.Mass_g:
                    return value / 0.035274f;

                case Units.Mass_kg:
                    return value / 2.20462f;

                default:
                    return value;
            }
        }

        /// <summary>
        /// Formats with a fixed number of decimals ('F' plus decimalCount, so 3.14159 with 2 gives
        /// 3.14) and appends the unit suffix; imperial lengths become a feet-and-inches string
        /// instead. The culture of the calling thread decides the decimal separator.
        /// customUnitSuffix is used only for Units.Custom and is appended without a space.
        /// </summary>
        public static string ConvertToCurrentUnitSystemToString(float value, Units unit, int decimalCount, string customUnitSuffix = "")
        {
            string valueStr = value.ToString("F" + decimalCount.ToString());

            bool useMetric = CommonSettings.GetUnitSystem() == UnitSystem.METRIC;

            switch (unit)
            {
                case Units.Length_mm:
                    if (useMetric)
                    {
                        return valueStr + " mm";
                    }
                    else
                    {
                        // mm and cm are scaled to meters because DistanceConvertionToString
                        // expects meters.
                        return DistanceConvertionToString(value / 1000.0f, decimalCount);
                    }

                case Units.Length_cm:
                    if (useMetric)
                    {
                        return valueStr + " cm";
                    }
                    else
                    {
                        return DistanceConvertionToString(value / 100.0f, decimalCount);
                    }

                case Units.Length_m:
                    if (useMetric)
                    {
                        return valueStr + " m";
                    }
                    else
                    {
                        return DistanceConvertionToString(value, decimalCount);
                    }

                case Units.Length_km:
                    if (useMetric)
                    {
                        return valueStr + " km";
                    }
                    else
                    {
                        return (value / 1.60934f).ToString("F" + decimalCount.ToString()) + " miles";
                    }

                case Units.Time_ms:
                    return valueStr + " ms";

                case Units.Time_s:
                    return valueStr + " s";

                case Units.Time_m:
                    return valueStr + " min";

                case Units.Time_h:
                    return valueStr + " h";

                case Units.Time_day:
                    return valueStr + " days";

                case Units.Speed_ms:
                    if (useMetric)
                    {
                        return valueStr + " m/s";
                    }
                    else
                    {
                        return (value * footConversion).ToString("F" + decimalCount.ToString()) + " ft/s";
                    }
                case Units.Speed_kmh:
                    if (useMetric)
                    {
                        return valueStr + " km/h";
                    }
                    else
                    {
                        return (value / 1.60934f).ToString("F" + decimalCount.ToString()) + " mile/h";
                    }
                // Angular speed and angles carry a degree sign with no space before it.
                case Units.Speed_angular:
                    return valueStr + "°/s";

                case Units.Mass_g:
                    if (useMetric)
                    {
                        return valueStr + " g";
                    }
                    else
                    {
                        return (value * 0.035274f).ToString("F" + decimalCount.ToString()) + " once";
                    }

                case Units.Mass_kg:
                    if (useMetric)
                    {
                        return valueStr + " kg";
                    }
                    else
                    {
                        return (value * 2.20462f).ToString("F" + decimalCount.ToString()) + " lbs";
                    }

                case Units.Angle:
                    return valueStr + "°";

                case Units.Frequency:
                    return valueStr + " Hz";

                case Units.Percentage:
                    return valueStr + " %";

                case Units.Logmar:
                    return valueStr + " logMAR";

                // Decimal values are shown as a fraction of ten, so 8 prints as 8/10.
                case Units.Decimal:
                    return valueStr + "/10";
                
                case Units.Custom:
                    return valueStr + customUnitSuffix;

                default:
                    return valueStr;
            }
        }

        /// <summary>
        /// Joins a feet and inches entry into one metric length. It returns -1 after logging an
        /// error when the setting is metric or the unit is not mm, cm or m, so callers have to
        /// treat -1 as not converted. Example: 5 ft 10 in gives 5/3.28084 + 10/39.3701 ≈ 1.524 +
        /// 0.254 = 1.778 m, or 177.8 with Length_cm.
        /// </summary>
        public static float ConvertDistanceFromImperialUnitSystem(float foot, float inch, Units unit)
        {
            var unitSystem = CommonSettings.GetUnitSystem();

            if (unitSystem == UnitSystem.METRIC)
            {
                Debug.LogError("Error : use ConvertFromCurrentUnitSystem instead");
                return -1;
            }

            // unitSystem == UnitSystem.IMPERIAL

            switch (unit)
            {
                case Units.Length_mm:
                    return DistanceImperialToMeter(foot, inch) * 1000.0f;

                case Units.Length_cm:
                    return DistanceImperialToMeter(foot, inch) * 100.0f;

                case Units.Length_m:
                    return DistanceImperialToMeter(foot, inch);

                default:
                    Debug.LogError("Error : use ConvertFromCurrentUnitSystem instead");
                    return -1;
            }
        }

        /// <summary>
        /// The '/' in these patterns is the culture's date separator, so it prints as '/' under a
        /// culture such as the en-US that SetI2Language sets. Unknown formats fall back to
        /// day/month/year.
        /// </summary>
        public static string DateToString(DateTime date)
        {
            switch (CommonSettings.GetDateFormat())
            {
                case DateFormat.DMY:
                    return date.ToString("dd/MM/yyyy");

                case DateFormat.MDY:
                    return date.ToString("MM/dd/yyyy");

                case DateFormat.YMD:
                    return date.ToString("yyyy/MM/dd");

                default:
                    return date.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// Day/month/year keeps a 24-hour clock (HH); the month-first and year-first forms switch
        /// to a 12-hour clock (hh) with an AM/PM designator (tt).
        /// </summary>
        public static string DateAndHourToString(DateTime date)
        {
            switch (CommonSettings.GetDateFormat())
            {
                case DateFormat.DMY:
                    return date.ToString("dd/MM/yyyy - HH:mm:ss");

                case DateFormat.MDY:
                    return date.ToString("MM/dd/yyyy - hh:mm:ss tt");

                case DateFormat.YMD:
                    return date.ToString("yyyy/MM/dd - hh:mm:ss tt");

                default:
                    return date.ToString("dd/MM/yyyy - HH:mm:ss");
            }
        }
        /// <summary>
        /// Converts each part to meters separately and adds them, so either part may exceed its
        /// usual range; 0 ft 70 in is accepted.
        /// </summary>
        public static float DistanceImperialToMeter(float foot, float inch)
        {
            return foot / footConversion + inch / inchConversion;
        }

        /// <summary>
        /// Returns decimal feet for a zero or positive meter value; the floored feet and leftover
        /// inches computed here become the result only when the floored feet count is negative.
        /// </summary>
        private static float DistanceConvertion_FromMetric(float meters)
        {
            // From SI to Imperial (m to foot + inch)
            // We convert to "foot", then extract the integer part of that number, get the value by dividing that integer by 3.28084f => the number of foot
            // From the total number of "foot", substract the inches of that "foot", get the number of inches back by multiplying the decimals of that "foot" number by 39.3701f

            float foot = Mathf.Floor(meters * footConversion);
            float inch = (meters - (foot / footConversion)) * inchConversion;

            if (foot < 0)
            {
                return inch;
            }

            return meters * footConversion;
        }

        private static float DistanceConvertion_FromImperial(float foot)
        {
            // From Imperial to SI (foot to meter)
            return foot / footConversion;
        }

        /// <summary>
        /// Drops digits beyond decimalCount instead of rounding: 10.866 with 1 gives floor(108.66)
        /// / 10 = 10.8. Because it floors, negative values move away from zero.
        /// </summary>
        private static float Truncate(float value, int decimalCount)
        {
            return Mathf.Floor(value * Mathf.Pow(10, decimalCount)) / Mathf.Pow(10, decimalCount);
        }

        /// <summary>
        /// Splits meters into whole feet and remaining inches. Example with 1 decimal: 1.8 m is
        /// 5.905 ft, floored to 5; the rest is (1.8 − 5/3.28084) × 39.3701 ≈ 10.87 in, giving '5 ft
        /// 10.9 inch'.
        /// </summary>
        private static string DistanceConvertionToString(float meters, int decimalCount)
        {
            // From SI to Imperial (m to foot + inch)
            // We convert to "foot", then extract the integer part of that number, get the value by dividing that integer by 3.28084f => the number of foot
            // From the total number of "foot", substract the inches of that "foot", get the number of inches back by multiplying the decimals of that "foot" number by 39.3701f

            float foot = Mathf.Floor(meters * footConversion);
            float inch = (meters - (foot / footConversion)) * inchConversion;

            // Negative input returns only an inch figure, printed with default float formatting
            // rather than decimalCount.
            if (foot < 0)
            {
                return inch.ToString() + " inch";
            }

            // A remainder that truncates to zero at this precision is hidden; 0.4 in with 0
            // decimals prints only the feet.
            if (Truncate(inch, decimalCount) == 0)
            {
                return foot.ToString() + " ft";
            }

            // foot is a whole number, so its default ToString prints no decimals.
            return foot.ToString() + " ft " + inch.ToString("F" + decimalCount.ToString() + "") + " inch";
        }
    }
}
