// Stand-in for the OpenVR runtime as seen through Valve.VR: OpenVR.System answers from a table of
// tracked devices that the player or a test fills with Connect and Disconnect. Each change raises
// SteamVR_Events.DeviceConnected. Without a table (OpenVR.System null) there is no SteamVR.
using System.Text;

namespace Valve.VR
{
    public enum ETrackedDeviceClass
    {
        Invalid = 0,
        HMD = 1,
        Controller = 2,
        GenericTracker = 3,
        TrackingReference = 4
    }

    public enum ETrackedDeviceProperty
    {
        Prop_SerialNumber_String = 1002,
        Prop_RenderModelName_String = 1003
    }

    public enum ETrackedPropertyError
    {
        TrackedProp_Success = 0,
        TrackedProp_BufferTooSmall = 3,
        TrackedProp_UnknownProperty = 4,
        TrackedProp_InvalidDevice = 5,
        TrackedProp_InvalidOperation = 11
    }

    public static class OpenVR
    {
        public const uint k_unMaxTrackedDeviceCount = 64;

        /// <summary>The device table; null when SteamVR is absent.</summary>
        public static CVRSystem System { get; set; }

        /// <summary>Connects or disconnects a tracker by serial number, making the table if needed.</summary>
        public static void SetDevice(string serialNumber, bool connected)
        {
            System ??= new CVRSystem();
            if (connected)
                System.Connect(serialNumber);
            else
                System.Disconnect(serialNumber);
        }
    }

    public class CVRSystem
    {
        public class TrackedDevice
        {
            public string SerialNumber;
            public ETrackedDeviceClass DeviceClass;
            public string RenderModelName;
            public bool Connected;
        }

        /// <summary>The devices by OpenVR index; null slots hold no device.</summary>
        public readonly TrackedDevice[] Devices = new TrackedDevice[OpenVR.k_unMaxTrackedDeviceCount];

        /// <summary>
        /// Connects the device of this serial number: at index when given (moving it there), else
        /// at the index it had, else at the first free index. Returns the index.
        /// </summary>
        public uint Connect(string serialNumber, ETrackedDeviceClass deviceClass = ETrackedDeviceClass.GenericTracker, string renderModelName = "{htc}vr_tracker_vive_1_0", int index = -1)
        {
            int old = System.Array.FindIndex(Devices, d => d?.SerialNumber == serialNumber);
            if (index < 0)
                index = old >= 0 ? old : System.Array.IndexOf(Devices, null);
            if (old >= 0 && old != index)
                Devices[old] = null;
            Devices[index] = new TrackedDevice { SerialNumber = serialNumber, DeviceClass = deviceClass, RenderModelName = renderModelName, Connected = true };
            SteamVR_Events.DeviceConnected.Send(index, true);
            return (uint)index;
        }

        /// <summary>Disconnects the device of this serial number; it keeps its index.</summary>
        public void Disconnect(string serialNumber)
        {
            int index = System.Array.FindIndex(Devices, d => d?.SerialNumber == serialNumber);
            if (index < 0 || !Devices[index].Connected)
                return;
            Devices[index].Connected = false;
            SteamVR_Events.DeviceConnected.Send(index, false);
        }

        TrackedDevice Get(uint index) => index < Devices.Length ? Devices[index] : null;

        public bool IsTrackedDeviceConnected(uint unDeviceIndex) => Get(unDeviceIndex)?.Connected ?? false;

        public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex) => Get(unDeviceIndex)?.DeviceClass ?? ETrackedDeviceClass.Invalid;

        /// <summary>Writes the property into pchValue and returns its size with the final null.</summary>
        public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue, uint unBufferSize, ref ETrackedPropertyError pError)
        {
            TrackedDevice device = Get(unDeviceIndex);
            string value = device == null ? null
                : prop == ETrackedDeviceProperty.Prop_SerialNumber_String ? device.SerialNumber
                : prop == ETrackedDeviceProperty.Prop_RenderModelName_String ? device.RenderModelName : null;
            pError = device == null ? ETrackedPropertyError.TrackedProp_InvalidDevice
                : value == null ? ETrackedPropertyError.TrackedProp_UnknownProperty
                : value.Length + 1 > unBufferSize ? ETrackedPropertyError.TrackedProp_BufferTooSmall
                : ETrackedPropertyError.TrackedProp_Success;
            if (pError == ETrackedPropertyError.TrackedProp_Success)
                pchValue.Clear().Append(value);
            return value == null ? 0 : (uint)value.Length + 1;
        }
    }
}
