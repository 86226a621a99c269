using Solvira.Device.Platform.Internal.MotionVRPlus;

namespace Solvira.Device.Platform
{
    /// <summary>
    /// MotionVR device logical class.
    /// </summary>
    public static class MotionVRPlus
    {
        /// <summary>
        /// Surge and speed after conversion by the current surge device into physical units.
        /// </summary>
        public struct RealSurgeData
        {
            public float Surge;
            public float Speed;
        }

        /// <summary>
        /// Read the current surge data sent to the device, including position and speed.
        /// </summary>
        public static SurgeData GetData()
        {
            return Internal.MotionVRPlus_Manager.GetSentData();
        }

        /// <summary>
        /// Read the current surge data sent to the device, including position and speed in real physical lengths.
        /// </summary>
        public static RealSurgeData GetRealData()
        {
            SurgeData data = GetData();
            return new RealSurgeData()
            {
                Surge = Internal.MotionVRPlus_Manager.CurrentSurgeDevice.ConvertToRealPosition(data.Surge),
                Speed = Internal.MotionVRPlus_Manager.CurrentSurgeDevice.ConvertToRealSpeed(data.Speed)
            };
        }

        public static void SendRealSurgePosition(float position)
        {
            Internal.MotionVRPlus_Manager.SendRealSurgePosition(position);
        }

        public static void SendRealSurgePositionAndSpeed(float position, float speed)
        {
            Internal.MotionVRPlus_Manager.SendRealSurgePositionAndSpeed(position, speed);
        }

        public static void SendRealSurgeSpeed(float speed)
        {
            Internal.MotionVRPlus_Manager.SendRealSurgeSpeed(speed);
        }

        /// <summary>
        /// Send surge position value to MotionVR device(s) on the selected platform.
        /// </summary>
        public static void SendSurge(float surge)
        {
            Internal.MotionVRPlus_Manager.SendSurgeData(surge);
        }

        /// <summary>
        /// Send surge move speed value to MotionVR device(s) on the selected platform.
        /// </summary>
        public static void SendSpeed(float speed)
        {
            Internal.MotionVRPlus_Manager.SendSurgeSpeed(speed);
        }

        /// <summary>
        /// Send <see cref="SurgeData"/> to MotionVR device(s) on the selected platform.
        /// </summary>
        public static void SendData(SurgeData data)
        {
            Internal.MotionVRPlus_Manager.SendSurgeData(data);
        }

        /// <summary>
        /// Immediatly stop the surge to be on the way, at the current position.
        /// </summary>
        public static void StopMoving()
        {
            Internal.MotionVRPlus_Manager.StopMoving();
        }

        /// <summary>
        /// Checks if a MotionVR device has been detected.
        /// Implies to <see cref="IsReady"/> == true.
        /// </summary>
        public static bool IsFound()
        {
            return Internal.MotionVRPlus_Manager.IsFound();
        }

        /// <summary>
        /// Checks if the MotionVR device detection is finished (not in process) - as long as one device is in the detection process (serial ports it), this value will be false.
        /// Always true if none device has been detected.
        /// </summary>
        public static bool IsReady()
        {
            return Internal.MotionVRPlus_Manager.IsReady();
        }
    }
}
