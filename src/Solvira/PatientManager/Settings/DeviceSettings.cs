/*
 * Holds the hardware choice (steering wheel, force plate, dynamic platform), force-plate baselines
 * and room and research values as a lazily loaded singleton stored through FileLoader. Reading
 * Singleton imports the settings once; when the import fails, defaults are built and written
 * straight back to file. The static setters and the Detected methods change the singleton in
 * memory and then save the whole object, so each change is written at once. Device names are
 * stored as lower-case strings and parsed into enums on read.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

using Solvira.Device.Platform.Internal.StaticVR;

namespace Solvira.PatientManager.Settings
{
    [Serializable]
    public class DeviceSettings
    {

        [NonSerialized]
        private static DeviceSettings _singleton;
        /// <summary>
        /// Each read goes through LoadFromFile; assigning null forces a fresh import on the next
        /// read.
        /// </summary>
        public static DeviceSettings Singleton { get => LoadFromFile(); set => _singleton = value; }

        public Devices devices;
        public KFORCESettings KFORCE;
        public Room room;
        public Research research;

        internal static DeviceSettings LoadFromFile()
        {
            if (_singleton == null)
            {
                if (FileLoader.ImportDeviceSettings(true))
                {
                    SolviraPackageDebug.Log("Settings imported !", _singleton.ToString(), "DeviceSettings");
                } else
                {
                    _singleton = new DeviceSettings();
                    SolviraPackageDebug.Log("Settings created from default !", _singleton.ToString(), "DeviceSettings");
                    // Unlike the other two settings classes, defaults are saved as soon as they
                    // are created.
                    FileLoader.SaveDeviceSettings();
                }
            }

            return _singleton;
        }

        public DeviceSettings()
        {
            devices = new Devices();
            KFORCE = new KFORCESettings();
            room = new Room();
            research = new Research();
        }

        /// <summary>
        /// The null-conditional chain yields the fallback when devices is null: the steering wheel
        /// falls back to the enum's zero value, while the two platform getters fall back to NONE.
        /// </summary>
        public static SteeringWheelDevice GetSteeringWheelDevice()
        {
            return Singleton?.devices?.GetSteeringWheelDevice() ?? default(SteeringWheelDevice);
        }

        public static ForcePlateDevice GetForcePlateDevice()
        {
            return Singleton?.devices?.GetForcePlateDevice() ?? ForcePlateDevice.NONE;
        }

        public static DynamicPlatformDevice GetDynamicPlatformDevice()
        {
            return Singleton?.devices?.GetDynamicPlatformDevice() ?? DynamicPlatformDevice.NONE;
        }

        /// <summary>
        /// A null baseline is ignored and nothing is saved; a missing KFORCE block is recreated
        /// before the baseline is stored and the settings are saved.
        /// </summary>
        public static void SetLeftBaseLine(TickInformation baseLine)
        {
            if (baseLine == null)
            {
                return;
            }

            if (Singleton.KFORCE == null)
            {
                Singleton.KFORCE = new KFORCESettings();
            }
            Singleton.KFORCE.leftBaseline = baseLine;
            FileLoader.SaveDeviceSettings();
        }

        public static void SetRightBaseLine(TickInformation baseLine)
        {
            if (baseLine == null)
            {
                return;
            }

            if (Singleton.KFORCE == null)
            {
                Singleton.KFORCE = new KFORCESettings();
            }
            Singleton.KFORCE.rightBaseline = baseLine;
            FileLoader.SaveDeviceSettings();
        }

        /// <summary>
        /// Fills in the KFORCE force plate only when none is configured, but saves in every case.
        /// </summary>
        public static void StaticVRDetected()
        {
            if (GetForcePlateDevice() == ForcePlateDevice.NONE)
            {
                // Stored as the lower-case enum name, the same form as the defaults in Devices
                // such as kforce_plates.
                Singleton.devices.forcePlate = ForcePlateDevice.KFORCE_PLATES.ToString().ToLowerInvariant();
            }
            FileLoader.SaveDeviceSettings();
        }

        /// <summary>
        /// The Detected methods overwrite a setting only when its current value is in their own
        /// list, so the order in which detections run decides the result. MotionVR and MotionVRPlus
        /// replace MOTIONSYSTEM, MotionSystem replaces MOTIONVRPLUS, and none of them replaces a
        /// platform outside its list.
        /// </summary>
        public static void MotionVRDetected()
        {
            if (GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE || GetDynamicPlatformDevice() == DynamicPlatformDevice.MOTIONSYSTEM)
            {
                Singleton.devices.dynamicPlatform = DynamicPlatformDevice.MOTIONVR.ToString().ToLowerInvariant();
            }

            if (GetForcePlateDevice() == ForcePlateDevice.NONE || GetForcePlateDevice() == default(ForcePlateDevice))
            {
                Singleton.devices.forcePlate = ForcePlateDevice.MOTIONVR_PLATES.ToString().ToLowerInvariant();
            }
            FileLoader.SaveDeviceSettings();
        }

        public static void MotionVRPlusDetected()
        {
            if (GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE || GetDynamicPlatformDevice() == DynamicPlatformDevice.MOTIONSYSTEM || GetDynamicPlatformDevice() == default(DynamicPlatformDevice))
            {
                Singleton.devices.dynamicPlatform = DynamicPlatformDevice.MOTIONVRPLUS.ToString().ToLowerInvariant();
            }

            if (GetForcePlateDevice() == ForcePlateDevice.NONE || GetForcePlateDevice() == default(ForcePlateDevice))
            {
                Singleton.devices.forcePlate = ForcePlateDevice.MOTIONVR_PLATES.ToString().ToLowerInvariant();
            }
            FileLoader.SaveDeviceSettings();
        }

        public static void MotionSystemDetected()
        {
            if (GetDynamicPlatformDevice() == DynamicPlatformDevice.NONE || GetDynamicPlatformDevice() == default(DynamicPlatformDevice) || GetDynamicPlatformDevice() == DynamicPlatformDevice.MOTIONVRPLUS)
            {
                Singleton.devices.dynamicPlatform = DynamicPlatformDevice.MOTIONSYSTEM.ToString().ToLowerInvariant();
            }

            if (GetForcePlateDevice() == ForcePlateDevice.NONE || GetForcePlateDevice() == default(ForcePlateDevice))
            {
                Singleton.devices.forcePlate = ForcePlateDevice.MOTIONVR_PLATES.ToString().ToLowerInvariant();
            }
            FileLoader.SaveDeviceSettings();
        }

        /// <summary>
        /// Reads the instance's devices field directly, so it throws if devices is null, unlike the
        /// static getters.
        /// </summary>
        public override string ToString()
        {
            return " - SteeringWheel: " + devices.GetSteeringWheelDevice().ToString()
                + "\n - ForcePlateDevice: " + devices.GetForcePlateDevice().ToString()
                + "\n - DynamicPlatformDevice: " + devices.GetDynamicPlatformDevice().ToString();
        }

        /// <summary>
        /// Defaults used when a new DeviceSettings is built; JsonRequired makes Newtonsoft throw on
        /// JSON that is missing any of these keys.
        /// </summary>
        [Serializable]
        public class Devices
        {
            [SerializeField]
            [JsonProperty, JsonRequired]
            public string steeringWheel = "thrustmaster_t150";

            [SerializeField]
            [JsonProperty, JsonRequired]
            public string forcePlate = "kforce_plates";

            [SerializeField]
            [JsonProperty, JsonRequired]
            public string dynamicPlatform = "motionvr";

            /// <summary>
            /// Each getter passes the stored string to EnumParser.Parse along with the matching
            /// default enum as the second argument.
            /// </summary>
            public SteeringWheelDevice GetSteeringWheelDevice()
            {
                return Solvira.Utility.EnumParser.Parse(steeringWheel, SteeringWheelDevice.THRUSTMASTER_T150);
            }

            public ForcePlateDevice GetForcePlateDevice()
            {
                return Solvira.Utility.EnumParser.Parse(forcePlate, ForcePlateDevice.KFORCE_PLATES);
            }

            public DynamicPlatformDevice GetDynamicPlatformDevice()
            {
                return Solvira.Utility.EnumParser.Parse(dynamicPlatform, DynamicPlatformDevice.MOTIONVR);
            }
        }

        [Serializable]
        public class KFORCESettings
        {
            public TickInformation leftBaseline = new TickInformation();
            public TickInformation rightBaseline = new TickInformation();

            public KFORCESettings()
            {
                leftBaseline = new TickInformation();
                rightBaseline = new TickInformation();
            }
        }

        [Serializable]
        public class Room
        {
            /// <summary>
            /// Starts at -1 until a height is stored.
            /// </summary>
            public float ceilingHeight = -1;

            public Room()
            {
            }
        }

        [Serializable]
        public class Research
        {
            public string researchImpulsionDevice = "";

            public Research()
            {
            }
        }

    }
}
