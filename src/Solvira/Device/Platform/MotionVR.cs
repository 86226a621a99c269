namespace Solvira.Device.Platform
{
    /// <summary>
    /// MotionVR device logical class.
    /// </summary>
    public static class MotionVR
    {
        /// <summary>
        /// Read the current logical movements of the MotionVR platform, flattened from all devices.
        /// </summary>
        public static LogicalModifiers GetModifiers() 
        {
            // Returns the values last sent to the device, not a measured position.
            return Internal.MotionVR_Manager.GetSentModifiers();
        }

        /// <summary>
        /// Send modifiers to MotionVR device(s) on the selected platform.
        /// </summary>
        public static void SendModifiers(LogicalModifiers modifiers)
        {
            Internal.MotionVR_Manager.SendModifiers(modifiers);
        }

        public static void SendRawModifiers(LogicalModifiers rawModifiers)
        {
            // Passed straight to the manager's raw path. SendModifiers uses a separate manager
            // method.
            Internal.MotionVR_Manager.SendRawModifiers(rawModifiers);
        }

        /// <summary>
        /// Checks if a MotionVR device has been detected.
        /// Implies to <see cref="IsReady"/> == true.
        /// </summary>
        public static bool IsFound()
        {
            return Internal.MotionVR_Manager.IsFound();
        }

        /// <summary>
        /// Checks if the MotionVR device detection is finished (not in process) - as long as one device is in the detection process (serial ports it), this value will be false.
        /// Always true if none device has been detected.
        /// </summary>
        public static bool IsReady()
        {
            return Internal.MotionVR_Manager.IsReady();
        }
    }
}
