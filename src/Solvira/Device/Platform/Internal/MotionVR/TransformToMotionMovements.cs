/*
 * Mirrors a GameObject's motion onto the platforms each frame. It computes pitch, roll and heave
 * modifiers of its transform relative to an origin, zeroes the axes that are turned off, and sends
 * them to MotionVR when it is ready. It also sends surge data to the MotionVR+ seat when
 * followSurge is set. If no origin is assigned, Start creates an empty sibling object to serve as
 * one.
 */
using UnityEngine;
using Solvira.Device.Platform;
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.MotionVR;
using Solvira.Device.Platform.Internal.MotionVRPlus;
using Solvira.Tools;

namespace Solvira.Device.Platform.Internal.MotionVR
{
	public class TransformToMotionMovements : MonoBehaviour
	{
        [Tooltip("The movement origin in the world, used to calculate the relative LogicalModifiers")]
        public Transform worldOrigin;
        public bool followPitch = true;
        public bool followRoll = true;
        public bool followHeave = true;
        public bool followSurge = false;

        private LogicalModifiers logicalModifiers = new LogicalModifiers(0.0f, 0.0f, 0.0f);

        private void Start()
        {
            if (worldOrigin == null)
            {
                var newOriginObj = new GameObject(this.gameObject.name + "_Origin");
                // With worldPositionStays false, the new object keeps its zero local position and
                // identity rotation, so the origin sits at the parent's frame.
                newOriginObj.transform.SetParent(this.transform.parent, false);
                worldOrigin = newOriginObj.transform;
            }
        }

        void Update()
        {
            // Unity's null check also catches a destroyed origin, in which case the modifiers come
            // from the overload without an origin.
            if (worldOrigin)
            {
                logicalModifiers = LogicalModifiers.FromTransforms(transform, worldOrigin, Solvira.Device.Platform.Internal.MotionVR_Manager.CurrentDynamicPlatformDevice);
            }
            else
            {
                logicalModifiers = LogicalModifiers.FromTransforms(transform, Solvira.Device.Platform.Internal.MotionVR_Manager.CurrentDynamicPlatformDevice);
            }
            // Turning off an axis only zeroes it after the modifiers are computed, so the other
            // axes keep their values.
            logicalModifiers.Pitch = followPitch ? logicalModifiers.Pitch : 0.0f;
            logicalModifiers.Roll = followRoll ? logicalModifiers.Roll : 0.0f;
            logicalModifiers.Heave = followHeave ? logicalModifiers.Heave : 0.0f;

            // Update MotionVR platform
            if (Solvira.Device.Platform.MotionVR.IsReady())
            {
                Solvira.Device.Platform.MotionVR.SendModifiers(logicalModifiers);
            }

            // Update MotionVR+ seat
            if(followSurge)
            {
                Solvira.Device.Platform.Internal.MotionVRPlus_Manager.SendSurgeData(Solvira.Device.Platform.SurgeData.FromTransforms(transform, worldOrigin, Solvira.Device.Platform.Internal.MotionVRPlus_Manager.CurrentSurgeDevice));
            }
        } 
    }
}
