/*
 * Unity component that carries one unsigned index, starting at zero.
 */
using UnityEngine;

namespace Solvira.Device.Tracker
{
    public class Tracker : MonoBehaviour
    {
        public uint index = 0;
    }
}
