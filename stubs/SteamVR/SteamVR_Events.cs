// Stand-in for SteamVR's SteamVR_Events: the DeviceConnected event (device index, connected),
// raised by the OpenVR stand-in's device table.
using System;

namespace Valve.VR
{
    public static class SteamVR_Events
    {
        public class Event<T0, T1>
        {
            event Action<T0, T1> _listeners;

            public void Listen(Action<T0, T1> action) => _listeners += action;

            public void Remove(Action<T0, T1> action) => _listeners -= action;

            public void Send(T0 arg0, T1 arg1) => _listeners?.Invoke(arg0, arg1);
        }

        public static Event<int, bool> DeviceConnected = new Event<int, bool>();
    }
}
