/*
 * Loads and saves the application's settings, translation, parameter and result files as JSON,
 * encrypted on disk by default. Settings go through ImportSerializable, which tries the main file,
 * then a .tmp copy and then a .old copy. They are saved through ExportSerializable, which writes
 * via those same side files so that an interrupted save leaves something to recover. Each
 * Import*Settings method stores what it loads in that settings type's static Singleton, and
 * rewrites the file when only a partial parse succeeded. ImportCommonSettings takes its folder
 * from LocalSettings.Singleton, so local settings must be imported first for a configured data
 * path to take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Solvira;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using Environment = System.Environment;

//This class manage the data import/export
namespace Solvira.PatientManager {

    public class FileLoader {
        
        /// <summary>
        /// Recomputed on every access, and the getter creates the folder if it is missing, so
        /// reading this property can touch the file system.
        /// </summary>
        public static string SolviraLocalFolder {
            get { return CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Solvira/SolviraGPv3"); }
        }
        
        /// <summary>
        /// Appends "Low" directly to the local application data path, so a folder such as
        /// .../AppData/Local becomes .../AppData/LocalLow.
        /// </summary>
        private static string DefaultSolviraDataFolder {
            get  { return CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low/Solvira/SolviraData"); }
        }
        /// <summary>
        /// Uses the data path from the loaded local settings when it is non-empty, otherwise the
        /// default. While LocalSettings.Singleton is null the null-conditional chain yields null,
        /// so the default is taken. The chosen folder is created if absent.
        /// </summary>
        public static string SolviraDataFolder {
            get { return CreateDirectory(!string.IsNullOrEmpty(Settings.LocalSettings.Singleton?.paths?.solviraData) ? Settings.LocalSettings.Singleton?.paths?.solviraData : DefaultSolviraDataFolder); }
        }

        public static bool IsStartedFromGPv2
        {
            // Looks for gp.lock one directory above Application.dataPath.
            get { return File.Exists(Application.dataPath + "/../gp.lock"); }
        }

        #region Settings
        /// <summary>
        /// Returns true when a settings object ends up in the singleton, either loaded from disk
        /// or, with createDefault, a fresh default that is also written out. Otherwise it returns
        /// false and leaves the singleton untouched.
        /// </summary>
        public static bool ImportLocalSettings(bool createDefault = false) {
            ImportationResult resultCode;
            Settings.LocalSettings localSettings = ImportSerializable<Settings.LocalSettings>(SolviraLocalFolder + "/local.settings", out resultCode);

            if (localSettings != null) {
                Settings.LocalSettings.Singleton = localSettings;

                //Save file in case it were incomplete (store new obtained values)
                if(resultCode == ImportationResult.INCOMPLETE) ExportSerializable(Settings.LocalSettings.Singleton, SolviraLocalFolder + "/local.settings");
                return true;
            } else if (createDefault) {
                Settings.LocalSettings.Singleton = new Settings.LocalSettings();
                ExportSerializable(Settings.LocalSettings.Singleton, SolviraLocalFolder + "/local.settings");
                return true;
            }

            return false;
        }
        
        public static bool ImportDeviceSettings(bool createDefault = false) {
            ImportationResult resultCode;
            Settings.DeviceSettings deviceSettings = ImportSerializable<Settings.DeviceSettings>(SolviraLocalFolder + "/devices.settings", out resultCode);

            if (deviceSettings != null) {
                Settings.DeviceSettings.Singleton = deviceSettings;

                //Save file in case it were incomplete (store new obtained values)
                if(resultCode == ImportationResult.INCOMPLETE) ExportSerializable(Settings.DeviceSettings.Singleton, SolviraLocalFolder + "/devices.settings");
                return true;
            } else if(createDefault) {
                Settings.DeviceSettings.Singleton = new Settings.DeviceSettings();
                ExportSerializable(Settings.DeviceSettings.Singleton, SolviraLocalFolder + "/devices.settings");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes only when a singleton already exists; nothing is loaded or created here.
        /// </summary>
        public static void SaveDeviceSettings() {
            if(Settings.DeviceSettings.Singleton != null) ExportSerializable(Settings.DeviceSettings.Singleton, SolviraLocalFolder + "/devices.settings");
        }

        /// <summary>
        /// Same flow as ImportLocalSettings, but the file lives in SolviraDataFolder, which depends
        /// on LocalSettings.Singleton, so the file location differs before and after local settings
        /// are imported.
        /// </summary>
        public static bool ImportCommonSettings(bool createDefault = false) {
            ImportationResult resultCode;
            Settings.CommonSettings commonSettings = ImportSerializable<Settings.CommonSettings>(SolviraDataFolder + "/common.settings", out resultCode);

            if (commonSettings != null) {
                Settings.CommonSettings.Singleton = commonSettings;

                //Save file in case it were incomplete (store new obtained values)
                if(resultCode == ImportationResult.INCOMPLETE) ExportSerializable(Settings.CommonSettings.Singleton, SolviraDataFolder + "/common.settings");
                return true;
            } else if(createDefault) {
                Settings.CommonSettings.Singleton = new Settings.CommonSettings();
                ExportSerializable(Settings.CommonSettings.Singleton, SolviraDataFolder + "/common.settings");
                return true;
            }

            return false;
        }
        #endregion

        #region Translations
        public static Dictionary<string, string> ImportTranslationFile(string languageKey, bool encryption = true) {
            string path = Tools.Projects.GetProject().BuildData.AbsoluteSolviraDataPath + "/translations/" + languageKey + ".js";
            
            //Default language
            if (languageKey == "en") return new Dictionary<string, string>();

            if (!File.Exists(path)) {
                Debug.LogError("Unable to load translation file : " + path);
                return new Dictionary<string, string>();
            }

            string json = File.ReadAllText(path);
            // A file in the plain module form starts with "export default" and is read as-is;
            // anything else is treated as encrypted text and decrypted first.
            if(!json.StartsWith("export default")) json = Encryption.Decrypt(json);
            
            //Remove C# incompatible strings
            int startPos =  json.IndexOf('{');
            // Drops everything before the first brace, e.g. export default {"k":"v"} becomes
            // {"k":"v"}, leaving only the object for Json.NET.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(json.Substring(startPos, json.Length - startPos));
        }
        #endregion

        #region Parameters
        public static Dictionary<string, Parameter> ImportParametersFile() {
            // Returns null when params.json is missing, as ImportDictionnary does.
            return ImportDictionnary<string, Parameter>(Tools.Projects.GetProject().BuildData.AbsoluteSolviraDataPath + "/params.json");
        }
        #endregion

        #region Results
        public static Dictionary<string, Result> ImportResultsFile() {
            return ImportDictionnary<string, Result>(Tools.Projects.GetProject().BuildData.AbsoluteSolviraDataPath + "/results.json");
        }
        #endregion

        #region Core
        /// <summary>
        /// Returned by ImportFromFile. INCOMPLETE means the strict parse failed but a lenient
        /// JsonUtility parse still produced an object.
        /// </summary>
        public enum ImportationResult {
            SUCESS,
            ERROR,
            INCOMPLETE
        }
        
        /// <summary>
        /// Recovery order is the main file, then path.tmp, then path.old; the first that does not
        /// return ERROR wins, and its resultCode, including INCOMPLETE, is passed on. Missing files
        /// count as ERROR, so an absent main file also falls through to the backups. When all three
        /// fail, it returns default(T) with ERROR.
        /// </summary>
        private static T ImportSerializable<T>(string path, out ImportationResult resultCode, bool encryption = true) {
            if (!encryption) Debug.LogError("Encryption must be set to true before release !");

            //Try to open main file
            try {
                T result;

                if ((resultCode = ImportFromFile<T>(path, out result, encryption)) != ImportationResult.ERROR) {
                    return result;
                }

                //If main file corrupted, attempt to load from tmp file
                if ((resultCode = ImportFromFile<T>(path + ".tmp", out result, encryption)) != ImportationResult.ERROR) {
                    //Remove corrupted files (attempt)
                    try {
                        // Promotes the backup to the main name so the next load reads it directly.
                        // Failures here are ignored because the data is already in memory.
                        if (File.Exists(path))
                            File.Delete(path);

                        File.Move(path + ".tmp", path);
                    }
                    catch (Exception){}
                    Debug.LogWarning("[FileLoader] File " + path + " imported from tmp file");

                    return result;
                }

                //If tmp file corrupted, attempt to load from .old file
                if ((resultCode = ImportFromFile<T>(path + ".old", out result, encryption)) != ImportationResult.ERROR) {
                    //Replace corrupted files (attempt)
                    try {
                        if (File.Exists(path))
                            File.Delete(path);

                        File.Move(path + ".old", path);
                    }
                    catch (Exception){}
                    Debug.LogWarning("[FileLoader] File " + path + " imported from old file");

                    return result;
                }
            } catch (Exception) {}

            // Also reached when an unexpected exception escapes the attempts above.
            Debug.LogWarning("Unabled to import file form " + path);
            resultCode = ImportationResult.ERROR;
            return default(T);
        }

        private static ImportationResult ImportFromFile<T>(string path, out T result, bool encryption = true) {
            if (!encryption) Debug.LogError("Encryption must be set to true before release !");

            string json = "";

            //default value if process fail
            result = default(T);

            //Return an error if file doesn't exist
            if (!File.Exists(path)) return ImportationResult.ERROR;

            try {
                //Load settings values
                string stringFromFile = File.ReadAllText(path);
                
                //Remove __TYPE__ properties for Unity's JSONUtility compatibility
                json = IgnoreJSONProperties(encryption ? Encryption.Decrypt(stringFromFile) : stringFromFile, new [] { "__TYPE__" });

                // The strict settings make both an unknown JSON member and a missing or null class
                // member throw JsonSerializationException, which routes to the lenient fallback
                // below. Stripping __TYPE__ beforehand matters here because export writes it into
                // every object and MissingMemberHandling.Error would reject it.
                JsonSerializerSettings config = new JsonSerializerSettings {
                    MissingMemberHandling = MissingMemberHandling.Error,
                    ContractResolver = new RequireObjectPropertiesContractResolver()
                };

                result = JsonConvert.DeserializeObject<T>(json, config);
                return ImportationResult.SUCESS;
            } catch (JsonSerializationException e) {
                Debug.LogError("Malformed JSON found : " + e.Message);
                
                //Attempt to parse the valide part
                try {
                    // JsonUtility fills the fields it finds and leaves the rest at their defaults,
                    // so a file with fewer fields still loads. The INCOMPLETE code makes the
                    // Import*Settings callers rewrite the file with all fields.
                    result = JsonUtility.FromJson<T>(json);
                    return ImportationResult.INCOMPLETE;
                } catch (Exception) {
                    Debug.LogError("Unable to load a partial JSON file.");
                }
            } catch (Exception e) {
                Debug.LogException(e);
            }

            //default value if process fail
            result = default(T);
            return ImportationResult.ERROR;
        }

        /// <summary>
        /// Save sequence: clear stale .old and .tmp files, write the new content to .tmp, rename
        /// the current file to .old, rename .tmp to the real name, then delete .old. If the process
        /// stops midway, a .tmp or .old copy survives, and ImportSerializable picks it up. A null
        /// object is logged and nothing is written; IO errors are logged, not thrown.
        /// </summary>
        private static void ExportSerializable(object serializable, string path, bool encryption = true) {
            if (!encryption) Debug.LogError("Encryption must be set to true before release !");

            if (serializable == null) {
                Debug.LogError("Can't export null as " + path);
                return;
            }

            try {
                //Delete .old backup if exist
                if (File.Exists(path + ".old")) File.Delete(path + ".old");

                //Check weither a .tmp file is existing
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");

                // Serializes through CustomGPv3Converter_ExportOnly so every object in the output
                // carries a __TYPE__ property.
                string json = JsonConvert.SerializeObject(serializable, Formatting.Indented, new CustomGPv3Converter_ExportOnly());

                //Save to new file
                File.WriteAllText(path + ".tmp", encryption ? Encryption.Encrypt(json) : json);

                //Move original files
                if (File.Exists(path)) File.Move(path, path + ".old");

                //Move new to original
                if (File.Exists(path + ".tmp")) File.Move(path + ".tmp", path);

                //Delete .old backup if exist
                if (File.Exists(path + ".old")) File.Delete(path + ".old");
            }
            catch (Exception e) {
                Debug.LogError("Can't export file as " + path + " : " + e.Message);
            }
        }

        /// <summary>
        /// Returns the path unchanged so that callers can wrap a path expression directly.
        /// </summary>
        private static string CreateDirectory(string path) {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
        #endregion

        #region Utils
        /// <summary>
        /// Returns null when the file is missing. A decryption or parse failure is not caught here
        /// and propagates to the caller.
        /// </summary>
        private static Dictionary<TKey, TValue> ImportDictionnary<TKey, TValue>(string path, bool encryption = true) {
            if (!encryption) Debug.LogError("Encryption must be set to true before release !");

            if (!File.Exists(path)) {
                Debug.LogError("Unable to load JSON file : " + path);
                return null;
            }

            string json = File.ReadAllText(path);

            return JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(encryption ? Encryption.Decrypt(json) : json);
        }

        private static string IgnoreJSONProperties(string json, string[] ignoredNames) {
            // JObject.Parse throws for anything but a JSON object; ImportFromFile catches that
            // exception.
            return IgnoreJObjectProperties(JObject.Parse(json), ignoredNames)?.ToString() ?? "";
        }

        /// <summary>
        /// Removes the named properties from this object and from every object nested directly as a
        /// property value, editing the tree in place; objects inside arrays are not visited.
        /// </summary>
        private static JObject IgnoreJObjectProperties(JObject jObject, string[] ignoredNames) {
            foreach (string name in ignoredNames) jObject.Remove(name);

            foreach (KeyValuePair<string, JToken> row in jObject) {
                if (row.Value is JObject subJObject) subJObject = IgnoreJObjectProperties(subJObject, ignoredNames);
            }

            return jObject;
        }
        #endregion

        #region JsonContractResolver
        /// <summary>
        /// Makes every member of every object contract required unless the class declares its own
        /// item requirement, so a property that is missing from the file, or null, fails
        /// deserialization.
        /// </summary>
        private class RequireObjectPropertiesContractResolver : DefaultContractResolver {
            protected override JsonObjectContract CreateObjectContract(Type objectType) {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (contract.ItemRequired.GetValueOrDefault() == Required.Default)
                    contract.ItemRequired = Required.Always;
                return contract;
            }
        }

        /// <summary>
        /// CanConvert accepts every type, but WriteJson builds the whole tree with
        /// JToken.FromObject, which does not use this converter, so only the root value passes
        /// through it. Reading is not supported.
        /// </summary>
        public class CustomGPv3Converter_ExportOnly : JsonConverter {
            public override bool CanConvert(Type objectType) {  return true; }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
                throw new NotSupportedException("This converter only supports export.");
            }

            /// <summary> Add __TYPE__ property to the exported JSON </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
                JToken jToken = JToken.FromObject(value);
                if (jToken.Type == JTokenType.Object) {
                    JObject jObject = (JObject)jToken;

                    //Add __TYPE__ to the object __TYPE__
                    jObject = AddTypeRecursively(jObject, value.GetType());

                    jObject.WriteTo(writer);
                } else {
                    jToken.WriteTo(writer);
                }
            }

            /// <summary> Checks every field of every subValues </summary>
            private JObject AddTypeRecursively(JObject jObject, Type type) {
                // Nested object properties are tagged with the declared field type found by
                // reflection, while the root uses the runtime type. For example, a field paths
                // declared as class P gets "__TYPE__":"P" as its first property; arrays are not
                // descended into.
                foreach (KeyValuePair<string, JToken> row in jObject) {
                    string fieldName = row.Key;

                    if (row.Value is JObject subJObject)
                        subJObject = AddTypeRecursively(subJObject, type.GetField(fieldName).FieldType);
                }

                // Added after the loop so the new property is not visited, and AddFirst places it
                // at the front of the object.
                jObject.AddFirst(new JProperty("__TYPE__", type.Name));

                return jObject;
            }
        }
        #endregion
    }

    public class InvalidTypeException : Exception {
        public InvalidTypeException(string message): base(message) { }
    }

    public class InvalidParameterException : Exception {
        public InvalidParameterException(string message): base(message) { }
    }
}
