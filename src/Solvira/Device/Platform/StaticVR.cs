using UnityEngine;

namespace Solvira.Device.Platform
{
    public static class StaticVR
    {
        /// <summary>
        /// Read the static force plate centor of pression as a <see cref="Vector2"/>, with x the left-right CoP and y ther front-rear CoP.
        /// Returns <see cref="Vector2.zero"/> if not present.
        /// </summary>
        public static Vector2 GetCoP()
        {
            return Internal.StaticVR_Manager.GetCoP();
        }
        /// <summary>
        /// Read the static force plate centor of pression as a <see cref="Vector2"/>, tweaked to represent real physical dimensions in centimeters.
        /// This value is used for <see cref="GetRealCoG"/>.
        /// Returns <see cref="Vector2.zero"/> if not present.
        /// </summary>
        public static Vector2 GetRealCoP()
        {
            return Internal.StaticVR_Manager.GetRealCoP();
        }
        /// <summary>
        /// Read the static foce plate center of gravity as a Vector3, tweaked to represent real physical dimensions in centimeters in 3D space.
        /// </summary>
        public static Vector3 GetRealCoG(float patientHeight)
        {
            Vector2 realCoP = GetRealCoP();
            // Height of the centre of gravity above the plate, by Pythagoras. A pendulum length of
            // 1000 × height × 0.5527 is the hypotenuse and the centre-of-pressure offset is one
            // leg. For height 1.8 the length is about 994.9, and an offset of 50 gives a height of
            // about 993.6. An offset longer than the length gives NaN.
            return new Vector3(realCoP.x, Mathf.Sqrt(Mathf.Pow(1000 * patientHeight * 0.5527f, 2) - Mathf.Pow(realCoP.magnitude, 2)), realCoP.y);
        }
        /// <summary>
        /// Read the static force plate weight, as the sum of the 4 load cells' weights.
        /// Returns 0 if not present. 
        /// </summary>
        public static float GetWeight()
        {
            return Internal.StaticVR_Manager.GetWeight();
        }
        /// <summary>
        /// Check if the force plate has a consistent weight, meaning that no load cell is disconnected / disconnected / malfunctioning vs the others.  
        /// </summary>
        public static bool HasConsistentWeight()
        {
            // Inverts the manager's inconsistency flag, so true means all load cells agree.
            return !Internal.StaticVR_Manager.InconsistantWeight();
        }
        /// <summary>
        /// Checks if a force plate has been detected.
        /// Implies to <see cref="IsReady"/> == true.
        /// </summary>
        public static bool IsFound()
        {
            return Internal.StaticVR_Manager.IsFound();
        }
        /// <summary>
        /// Checks if the force plate detection is finished (not in process) - as long as one device is in the detection process (serial ports it), this value will be false.
        /// Always true if none device has been detected.
        /// </summary>
        public static bool IsReady()
        {
            return Internal.StaticVR_Manager.IsReady();
        }
        /// <summary>
        /// Read the size of the CurrentForcePlateDevice. Not the real size, the static model size.
        /// </summary>
        public static Vector2 GetSize()
        {
            // Returns zero when no force plate device is current.
            return Platform.Internal.StaticVR_Manager.CurrentForcePlateDevice?.GetSize() ?? Vector2.zero;
        }
    }
}
