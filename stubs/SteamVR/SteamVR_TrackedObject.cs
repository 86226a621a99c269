// Stand-in for SteamVR's SteamVR_TrackedObject: the component bound to an OpenVR device index.
using UnityEngine;

namespace Valve.VR
{
    public class SteamVR_TrackedObject : MonoBehaviour
    {
        public enum EIndex
        {
            None = -1,
            Hmd = 0
        }

        public EIndex index = EIndex.None;

        public void SetDeviceIndex(int index)
        {
            this.index = (EIndex)index;
        }
    }
}
