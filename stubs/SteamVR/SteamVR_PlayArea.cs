// Stand-in for SteamVR's SteamVR_PlayArea: the marker of the tracked space's root, under which
// trackers are placed.
using UnityEngine;

namespace Valve.VR
{
    public class SteamVR_PlayArea : MonoBehaviour
    {
    }
}
