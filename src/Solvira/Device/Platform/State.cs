namespace Solvira.Device.Platform
{
    /// <summary>
    /// Device state. The values are the IDs the device state classes return, so a state machine's
    /// ID casts straight to it; names that share a value are the same step as seen by different
    /// devices.
    /// </summary>
    public enum State
    {
        Disconnected = 1,
        NotFound = 1,
        Searching = 2,
        Connecting = 2,
        Initialization = 3,
        Homing = 3,
        Running = 4,
        ConnectionLost = 5,
        Closing = 6,
        ShutDown = 6,
        Disabled = 7,
        Off = 7,
        EmergencyStop = 8
    }
}
