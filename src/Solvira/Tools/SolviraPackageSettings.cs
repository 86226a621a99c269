/*
 * Holds the serializable per-project settings of the package: build metadata with per-machine
 * output folders and per-version, per-language changelogs; license key and feature configuration;
 * and tool and device tuning values. A Project asset groups one of each and recreates any part
 * that is null on access. Projects is a ScriptableObject loaded from Resources that lists the
 * projects and tracks the selected index. Other code reaches settings through
 * Projects.GetProject(), which checks that index first. The dictionaries are lists of key/value
 * elements so they can be serialized, and their getters insert missing keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Solvira.Device.Platform;

namespace Solvira.Tools
{
    [Serializable]
    public class BuildData
    {
        /// <summary>
        /// String map backed by a list so the serializer can store it. Lookup is a linear search
        /// that takes the first element with a matching key, so any later duplicates in the list
        /// are never reached.
        /// </summary>
        [Serializable]
        public class StringDictionary
        {
            [HideInInspector]
            public string defaultValue = "";
            [Serializable]
            public class Element
            {
                public string key;
                public string value;
            }
            public List<Element> elements = new List<Element>();

            public string this[string key]
            {
                // Reading is not free of side effects. A missing key is appended with defaultValue
                // and that value is returned, so lookups alone grow the list.
                get
                {
                    Element value = elements.Find(x => x.key == key);
                    if (value == null)
                    {
                        value = new Element()
                        {
                            key = key,
                            value = defaultValue
                        };
                        elements.Add(value);
                    }
                    return value.value;
                }
                // Creates the element when it is absent; the final assignment is what updates an
                // element that already exists.
                set
                {
                    Element v = elements.Find(x => x.key == key);
                    if (v == null)
                    {
                        v = new Element()
                        {
                            key = key,
                            value = value
                        };
                        elements.Add(v);
                    }
                    v.value = value;
                }
            }
        }

        [Serializable]
        public class ChangeLog
        {
            [Serializable]
            public class Changes
            {
                public StringDictionary languages = new StringDictionary();
                /// <summary>
                /// Seeds fr and en with empty text, so every new changelog starts with both
                /// languages present and reports Valid as false until both are filled in.
                /// </summary>
                public Changes()
                {
                    languages = new StringDictionary();
                    languages["fr"] = "";
                    languages["en"] = "";
                }
            }
            public Changes changes = new Changes();
            public ChangeLog()
            {
                changes = new Changes();
            }
            /// <summary>
            /// True only when every language entry has non-empty text; an empty list counts as
            /// valid. Reading any other language through the indexer adds an empty entry and so
            /// makes this false.
            /// </summary>
            public bool Valid
            {
                get
                {
                    foreach (var item in changes.languages.elements)
                        if (string.IsNullOrEmpty(item.value))
                            return false;

                    return true;
                }
            }
        }

        /// <summary>
        /// Same list-backed pattern as StringDictionary, keyed by version string. Reading an
        /// unknown version appends a new ChangeLog already seeded with empty fr and en texts.
        /// </summary>
        [Serializable]
        public class ChangeLogDictionary
        {
            [Serializable]
            public class Element
            {
                public string version;
                public ChangeLog changelog;
            }
            public List<Element> elements = new List<Element>();

            public ChangeLog this[string key]
            {
                get
                {
                    Element value = elements.Find(x => x.version == key);
                    if (value == null)
                    {
                        value = new Element()
                        {
                            version = key,
                            changelog = new ChangeLog()
                        };
                        elements.Add(value);
                    }
                    return value.changelog;
                }
                set
                {
                    Element v = elements.Find(x => x.version == key);
                    if (v == null)
                    {
                        v = new Element()
                        {
                            version = key,
                            changelog = value
                        };
                        elements.Add(v);
                    }
                    v.changelog = value;
                }
            }
        }

        public string applicationName;
        /// <summary>
        /// Major, minor and patch components. Version joins them with dots, so (1, 4, 2) gives
        /// "1.4.2".
        /// </summary>
        public Vector3Int version;

        public Sprite icon;

        public string UDI;
        public string moduleID;
        public string appID;

        public string solviraDataPath = "SolviraData";
        public string Version => version.x + "." + version.y + "." + version.z;
        /// <summary>
        /// Always resolves to the SolviraData folder beside Assets and ignores solviraDataPath.
        /// </summary>
        public string AbsoluteSolviraDataPath => new System.IO.DirectoryInfo(Application.dataPath + "/../SolviraData").FullName;

        #region build folder mgmnt
        /// <summary>
        /// Keyed by SystemInfo.deviceName, so each machine keeps its own build and setup folders in
        /// the shared asset.
        /// </summary>
        public StringDictionary buildFolders = new StringDictionary();
        public bool generateAnInstaller = true;
        public StringDictionary setupFolders = new StringDictionary();

        /// <summary>
        /// An empty entry for this machine, which is what the indexer creates while defaultValue is
        /// empty, is replaced by the absolute path of a Build folder beside Assets, and that path
        /// is stored.
        /// </summary>
        public string BuildFolder
        {
            get
            {
                if (buildFolders[SystemInfo.deviceName] == "")
                {
                    buildFolders[SystemInfo.deviceName] = new System.IO.DirectoryInfo(Application.dataPath + "/../Build").FullName;
                }
                return buildFolders[SystemInfo.deviceName];
            }
            set
            {
                buildFolders[SystemInfo.deviceName] = value;
            }
        }

        public string SetupFolder
        {
            get
            {
                if (setupFolders[SystemInfo.deviceName] == "")
                {
                    // Desktop by default when created
                    setupFolders[SystemInfo.deviceName] = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                return setupFolders[SystemInfo.deviceName];
            }
            set
            {
                setupFolders[SystemInfo.deviceName] = value;
            }
        }
        #endregion

        public ChangeLogDictionary changelogs = new ChangeLogDictionary();

        /// <summary>
        /// Both lookups create missing entries, so asking for an unknown version or language adds
        /// it and returns the empty text.
        /// </summary>
        public string GetChangelogs(string version, string language)
        {
            return changelogs[version].changes.languages[language];
        }

        /// <summary>
        /// Creates the version and language entries as needed before storing the text.
        /// </summary>
        public void SetChangelogs(string version, string language, string value)
        {
            changelogs[version].changes.languages[language] = value;
        }
    }

    [Serializable]
    public class LicenseData
    {
        /// <summary>
        /// One selectable license-key feature, given by a major group number and a minor value.
        /// Within each group of the constructor's table, the minor values are distinct powers of
        /// two.
        /// </summary>
        [Serializable]
        public class SolviraLicenseKeyFeatures
        {
            public string name;
            public bool active;
            public int major;
            public int minor;
            public SolviraLicenseKeyFeatures(string name, int major, int minor, bool active = false)
            {
                this.name = name;
                this.active = active;
                this.major = major;
                this.minor = minor;
            }
        }

        public bool useSolviraLicenseKey;
        public List<SolviraLicenseKeyFeatures> solviraLicenseKeyFeatures;
        [Serializable]
        public class LicenseKeyData
        {
            public int ID;
            public string productName;
            public int majorVersion = 1;
            public int minorVersion;
            public string persistantKey;
            public string publicKey;

            public bool OldQLMSystem;
            public string xmlFile;


            /// <summary>
            /// Copies each field one-to-one into the checker's LicenseInformations, including the
            /// old-system flag and the XML file path.
            /// </summary>
            public Solvira.Tools.LicenseManager.QLM.QLMLicenseChecker.LicenseInformations ToQLMFormat()
            {
                return new LicenseManager.QLM.QLMLicenseChecker.LicenseInformations()
                {
                    productID = ID,
                    productName = productName,
                    productMajorVersion = majorVersion,
                    productMinorVersion = minorVersion,
                    persistanceKey = persistantKey,
                    publicKey = publicKey,
                    useOldLicenseSystem = OldQLMSystem,
                    xmlFilePath = xmlFile
                };
            }
            /// <summary>
            /// Each preset property builds a new instance on every access, so changing a returned
            /// object does not affect later reads.
            /// </summary>
            public static LicenseKeyData SolviraLicenseKey => new LicenseKeyData()
            {
                ID = 42,
                productName = "SolviraLicenseKey",
                majorVersion = 1,
                minorVersion = 0,
                persistantKey = "{PERSISTENT_KEY_PLACEHOLDER_1}",
                publicKey = "PUBLIC_KEY_PLACEHOLDER_1",
                OldQLMSystem = false,
                xmlFile = "SolviraLicenseKey 1.0.lw.xml",
            };
            public static LicenseKeyData RVRLicenseKey => new LicenseKeyData()
            {
                ID = 1,
                productName = "RVR",
                majorVersion = 1,
                minorVersion = 0,
                persistantKey = "{PERSISTENT_KEY_PLACEHOLDER_2}",
                publicKey = "PUBLIC_KEY_PLACEHOLDER_2",
                OldQLMSystem = true,
                xmlFile = "RVR 1.0.lw.xml",
            };
        }

        public LicenseKeyData otherLicenseKey;
        public List<LicenseKeyData> subLicenseKeys;

        /// <summary>
        /// Keeps only the active features and passes major, minor and name to each QLMFeature in
        /// that order. With the default table, where every entry is inactive, the result is empty.
        /// </summary>
        public List<Tools.LicenseManager.QLM.QLMFeatures.QLMFeature> GetQLMFeatures()
        {
            List<Tools.LicenseManager.QLM.QLMFeatures.QLMFeature> ret = new List<LicenseManager.QLM.QLMFeatures.QLMFeature>();
            foreach (SolviraLicenseKeyFeatures feature in solviraLicenseKeyFeatures)
                if (feature.active)
                    ret.Add(new LicenseManager.QLM.QLMFeatures.QLMFeature(feature.major, feature.minor, feature.name));

            return ret;
        }

        /// <summary>
        /// The default feature table is all inactive; the Solvira key is enabled by default and
        /// there are no sub-keys.
        /// </summary>
        public LicenseData()
        {

            useSolviraLicenseKey = true;
            List<SolviraLicenseKeyFeatures> solviraLicenseKeyFeature = new List<SolviraLicenseKeyFeatures>();
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[FR] Started", 0, 1));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[FR] Advanced", 0, 2));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[FR] Elite", 0, 4));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[World] Balance", 1, 1));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[World] Physio", 1, 2));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[US] Balance", 2, 1));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[US] Physio", 2, 2));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[US] Prilato", 2, 4));

            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[Pack] PsychoVR", 3, 1));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[Pack] StaticVR", 3, 2));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[Pack] MotionVR", 3, 4));
            // Entries here are not in minor-value order. List order only sets the order of
            // GetQLMFeatures' result; the major and minor numbers are what go into each feature.
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[Pack] MotionVR+", 3, 64));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[Pack] CinetoVR", 3, 8));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[Pack] AVD", 3, 16));
            solviraLicenseKeyFeature.Add(new SolviraLicenseKeyFeatures("[Pack] VOR", 3, 32));

            this.solviraLicenseKeyFeatures = solviraLicenseKeyFeature;
            subLicenseKeys = new List<LicenseKeyData>();
        }
    }

    [Serializable]
    public class PackageData
    {
        #region Global settings
        #region Verbosity
        public bool global_verbose;
        public bool tracker_verbose;
        public bool staticVR_verbose;
        public bool motionVR_allowManualControl;
        public bool motionVR_verbose;
        public Solvira.Device.Platform.Usage motionVRplus_usage;
        public bool motionVRplus_verbose;
        public bool platforms_analysisVerbose;
        #endregion

        #region Tools
        #region Console
        public KeyCode console_keycode = KeyCode.Quote;
        #endregion

        #region Recenter
        public bool recenter_FromParentTransform = true;
        public Vector3 recenter_BasePosition = new Vector3(0, 0, 0);
        public Vector3 recenter_BaseRotation = new Vector3(0, 0, 0);
        public KeyCode recenter_KeyCode = KeyCode.C;
        #endregion

        #region Shortcuts
        public bool shortcuts_displayShortcutPanel = true;
        /// <summary>
        /// Picks the French list when the localization manager's current language, lowercased, is
        /// "french", and otherwise the English one; a null language falls back to English. Either
        /// list is recreated if it is null, so this getter never returns null.
        /// </summary>
        public List<Sprite> shortcuts_sprites
        {
            get
            {
                if ((I2.Loc.LocalizationManager.CurrentLanguage?.ToLower() ?? "default") == "french")
                {
                    shortcuts_sprites_FR ??= new List<Sprite>();
                    return shortcuts_sprites_FR;
                }

                shortcuts_sprites_EN ??= new List<Sprite>();
                return shortcuts_sprites_EN;
            }
        }

        public List<Sprite> shortcuts_sprites_FR = new List<Sprite>();
        public List<Sprite> shortcuts_sprites_EN = new List<Sprite>();
        #endregion

        #region Screen Mode
        public bool screenMode_AllowScreeenMode = true;
        public float screenMode_DefaultHeight = 1.7f;
        #endregion

        #region FPS Panel
        public bool FPSPanel_AllowPanelDisplay = true;
        public KeyCode FPSPanel_KeyCode = KeyCode.F;
        #endregion

        #region Limited Session
        public bool limitedSession_AllowSessionDuration = true;
        #endregion

        #endregion

        #region Virtual Reality
        #region Tracker
        public bool tracker_enabled = true;
        #endregion
        #region StaticVR / MotionVR / MotionVR+
        #region StaticVR
        public Solvira.Device.Platform.Usage staticVR_usage = Solvira.Device.Platform.Usage.Optionnal;

        /// <summary>
        /// Base for per-hardware platform geometry. Size and space stay zero unless a subclass or
        /// an initializer sets them.
        /// </summary>
        [Serializable]
        public class StaticVRSetting
        {
            public Vector2 platformSize = Vector2.zero;
            public Vector2 platformSpace = Vector2.zero;
        }
        [Serializable]
        public class StaticVRSetting_KInvent : StaticVRSetting
        {
            /// <summary>
            /// Ratio against the staticVR_staticVRSettings geometry. It is left at (1, 1) here and
            /// recomputed for the MotionVR geometry in the PackageData constructor.
            /// </summary>
            public Vector2 coefficent = new Vector2(1, 1);
            public StaticVRSetting_KInvent()
            {
                platformSize = new Vector2(123, 238);
                platformSpace = new Vector2(244, 0);
                coefficent = new Vector2(1, 1);
            }
        }

        [Serializable]
        public class StaticVRSetting_AMTI : StaticVRSetting
        {
        }

        public StaticVRSetting_KInvent staticVR_staticVRSettings = new StaticVRSetting_KInvent();
        /// <summary>
        /// Same KInvent type with a larger geometry. The object initializer runs after the subclass
        /// constructor, so these values replace the 123×238 size and 244×0 spacing.
        /// </summary>
        public StaticVRSetting_KInvent staticVR_motionVRSettings = new StaticVRSetting_KInvent()
        {
            platformSize = new Vector2(215, 360),
            platformSpace = new Vector2(277, 0)
        };

        public StaticVRSetting_AMTI staticVR_AMTISettings = new StaticVRSetting_AMTI();

        public float staticVR_flexibleModeSmoothness = 0.8f;
        public float staticVR_minimalWeight = 2;

        public float staticVR_sensitivity = 1;

        #endregion
        #region MotionVR
        #region common
        public Solvira.Device.Platform.Usage motionVR_usage = Solvira.Device.Platform.Usage.Optionnal;

        [Serializable]
        public class MotionVRSettings
        {
            public float maxPitchAmplitude = 0;
            public float maxRollAmplitude = 0;
            public float maxHeaveAmplitude = 0;

            /// <summary>
            /// Every factor starts at 0.25. The MotionSystem variant sets the top and bottom
            /// factors to zero and halves the pitch and roll limits of the MotionVR variant.
            /// </summary>
            public float factorGlobal = 0.25f;
            public float factorFront = 0.25f;
            public float factorRear = 0.25f;
            public float factorLeft = 0.25f;
            public float factorRight = 0.25f;
            public float factorTop = 0.25f;
            public float factorBottom = 0.25f;
        }

        [Serializable]
        public class MotionVRSettings_MotionVR : MotionVRSettings
        {
            public MotionVRSettings_MotionVR()
            {
                maxPitchAmplitude = 24f;
                maxRollAmplitude = 24f;
                maxHeaveAmplitude = 0.15f;
            }
        }
        [Serializable]
        public class MotionVRSettings_MotionSystem : MotionVRSettings
        {
            public MotionVRSettings_MotionSystem()
            {
                maxPitchAmplitude = 12f;
                maxRollAmplitude = 12f;
                maxHeaveAmplitude = 0f;

                factorTop = 0f;
                factorBottom = 0f;
            }
        }


        public MotionVRSettings_MotionVR motionVR_motionVRSettings = new MotionVRSettings_MotionVR();
        public MotionVRSettings_MotionSystem motionVR_motionSystemSettings = new MotionVRSettings_MotionSystem();
        #endregion
        #region MotionVR+
        [Serializable]
        public class MotionVRPlusSettings
        {
            public float maxSurgeAmplitude = 0.07f;
            public float maxSpeedValue = 0.2f;
        }
        public MotionVRPlusSettings motionVRplus_scn6Settings = new MotionVRPlusSettings();
        #endregion
        #endregion
        #endregion
        #region Platforms
        public bool platforms_AllowMainPanel = true;
        public bool platforms_AllowSubPanel = true;
        #endregion
        #endregion


        #endregion

        /// <summary>
        /// Runs after the field initializers, so both geometries are already set here. Each axis is
        /// the MotionVR layout's (size + space) divided by the StaticVR layout's: x = (215 + 277) /
        /// (123 + 244) = 492 / 367 ≈ 1.34, and y = (360 + 0) / (238 + 0) ≈ 1.51.
        /// </summary>
        public PackageData()
        {
            staticVR_motionVRSettings.coefficent = new Vector2(
                (staticVR_motionVRSettings.platformSize.x + staticVR_motionVRSettings.platformSpace.x) / (staticVR_staticVRSettings.platformSize.x + staticVR_staticVRSettings.platformSpace.x),
                (staticVR_motionVRSettings.platformSize.y + staticVR_motionVRSettings.platformSpace.y) / (staticVR_staticVRSettings.platformSize.y + staticVR_staticVRSettings.platformSpace.y));
        }
    }

    [Serializable]
    public class Project : ScriptableObject
    {
        /// <summary>
        /// Serialized identifier. It is set in the constructor and regenerated by ID whenever it is
        /// found empty.
        /// </summary>
        [SerializeField] private string GUID = "";
        /// <summary>
        /// Each accessor recreates its part if the serialized field is null, so callers always
        /// receive an instance.
        /// </summary>
        public BuildData BuildData => buildData ??= new BuildData();
        public LicenseData LicenseData => licenseData ??= new LicenseData();
        public PackageData PackageData => packageData ??= new PackageData();
        public string ID
        {
            get
            {
                if (string.IsNullOrEmpty(GUID))
                    GUID = System.Guid.NewGuid().ToString();
                return GUID;
            }
        }

        /// <summary>
        /// Gives every newly constructed Project a fresh GUID and default build, license and
        /// package data.
        /// </summary>
        public Project()
        {
            GUID = System.Guid.NewGuid().ToString();
            buildData = new BuildData();
            licenseData = new LicenseData();
            packageData = new PackageData();
        }

        public BuildData buildData;
        public LicenseData licenseData;
        public PackageData packageData;

    }

    [Serializable]
    [CreateAssetMenu(fileName = "SolviraProjects", menuName = "Solvira/Projects", order = 1)]
    public class Projects : ScriptableObject
    {
        public int currentProject = 0;
        public List<Project> projects = new List<Project>();

        private static Projects instance;
        /// <summary>
        /// Loads the asset from Resources on first use, or again once the cached reference has
        /// become null, and logs an error if it can't be found. Every access also strips null
        /// entries from the project list, walking backwards so that removals don't shift indices
        /// still to be visited.
        /// </summary>
        public static Projects Instance
        {
            get
            {
                if (!instance)
                {
                    instance = Resources.Load<Projects>(SolviraPackageResources.resourcesFilePath + "/SolviraProjects");

                    if (!instance)
                    {
                        SolviraPackageDebug.LogError("Can't get project manager",
                        "Can't load resource at " + SolviraPackageResources.resourcesFilePath + "/SolviraProjects", "Projects");

                    }
                }

                for (int i = instance.projects.Count - 1; i >= 0; i--)
                    if (instance.projects[i] == null)
                        instance.projects.RemoveAt(i);

                return instance;
            }
        }
        /// <summary>
        /// Returns null with an error when there are no projects. An out-of-range currentProject is
        /// reset to 0 on the instance, so index 3 with two projects selects the first one.
        /// </summary>
        public static Project GetProject()
        {
            if (Instance.projects.Count == 0)
            {
                SolviraPackageDebug.LogError("Can't load project", "No project found on this unity project", "Projects");
                return null;
            }


            if (Instance.currentProject < 0 || Instance.currentProject >= Instance.projects.Count)
            {
                Debug.Log("Can't load project " + Instance.currentProject + ". Reset to 0 !");
                Instance.currentProject = 0;
            }

            return GetProject(Instance.currentProject);
        }
        /// <summary>
        /// Unlike the parameterless overload, an invalid index here returns null and leaves the
        /// selection unchanged.
        /// </summary>
        public static Project GetProject(int index)
        {
            if (!Instance)
                return null;

            if (index < 0 || index >= Instance.projects.Count)
                return null;

            return Instance.projects[index];
        }
        /// <summary>
        /// Stores the index without a range check; GetProject() later resets it to 0 if it is out
        /// of range.
        /// </summary>
        public static void SelectProject(int index)
        {
            if (Instance)
                Instance.currentProject = index;
        }
        public static int GetProjectIndex() => Instance?.currentProject ?? 0;
        public static int GetProjectCount() => Instance?.projects?.Count ?? 0;
        /// <summary>
        /// Reads the cached field directly, so this stays true until Instance has been accessed
        /// once, even if the asset exists.
        /// </summary>
        public static bool Invalid => instance == null;
    }
}
