/*
 * A Unity component that, on Start, activates each of three device managers whose flag is set and
 * whose Instance converts to true, handing the initial surge data to the third.
 */
using UnityEngine;
using Solvira;

namespace Solvira.Device.Platform.Internal
{
    public class DevicesActivation : MonoBehaviour
    {
        public bool activateStaticVROnStart = true;
        public bool activateMotionVROnStart = true;
        public bool activateMotionVRPlusOnStart = true;
        public SurgeData intialSurgeData = new SurgeData(0,0.1f);

        void Start()
        {
            // The non-short-circuit & evaluates both operands, so Instance is read even when the
            // flag is false.
            if (activateStaticVROnStart & (bool)StaticVR_Manager.Instance)
                Platform.Internal.StaticVR_Manager.Activate();

            if (activateMotionVROnStart & (bool)MotionVR_Manager.Instance)
                Platform.Internal.MotionVR_Manager.Activate();

            if (activateMotionVRPlusOnStart & (bool)MotionVRPlus_Manager.Instance)
                Platform.Internal.MotionVRPlus_Manager.Activate(intialSurgeData);
        }
    }
}
