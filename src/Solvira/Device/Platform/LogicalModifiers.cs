using System;
using UnityEngine;
using Solvira.Device.Platform.Internal.MotionVR;

namespace Solvira.Device.Platform
{
    /// <summary>
    /// Real device movement data class
    /// </summary>
    [Serializable]
    public class LogicalModifiers
    {
        /// <summary>
        /// Range only limits the Inspector. The getters clamp again, so values set through
        /// serialization stay within -1..1.
        /// </summary>
        [SerializeField, Range(-1, 1)] private float _pitch;
        [SerializeField, Range(-1, 1)] private float _roll;
        [SerializeField, Range(-1, 1)] private float _heave;


        /// <summary>
        /// Relative pitch movement of the platform, between -1.0 and 1.0
        /// </summary>
        public float Pitch
        {
            get => Mathf.Clamp(_pitch, -1, 1);
            set => _pitch = Mathf.Clamp(value, -1, 1);
        }
        /// <summary>
        /// Relative roll movement of the platform, between -1.0 and 1.0
        /// </summary>
        public float Roll
        {
            get => Mathf.Clamp(_roll, -1, 1);
            set => _roll = Mathf.Clamp(value, -1, 1);
        }
        /// <summary>
        /// Relative heave movement of the platform, between -1.0 and 1.0
        /// </summary>
        public float Heave
        {
            get => Mathf.Clamp(_heave, -1, 1);
            set => _heave = Mathf.Clamp(value, -1, 1);
        }


        /// <summary>
        /// Device Logical modifiers constructor (pitch, roll, heave)
        /// </summary>
        public LogicalModifiers(float pitch, float roll, float heave)
        {
            this.Pitch = pitch;
            this.Roll = roll;
            this.Heave = heave;
        }

        /// <summary>
        /// Device Logical modifiers copy constructor.
        /// </summary>
        public LogicalModifiers(LogicalModifiers other)
        {
            this.Pitch = other.Pitch;
            this.Roll = other.Roll;
            this.Heave = other.Heave;
        }

        private static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            Vector3 fromProj = ProjectPointOnPlane(Vector3.zero, axis, from);
            Vector3 toProj = ProjectPointOnPlane(Vector3.zero, axis, to);

            Vector3 right = Vector3.Cross(fromProj, toProj);
            // A zero cross product, from parallel or zero-length projections, would give no sign,
            // so the angle is taken as 0.
            if (right == Vector3.zero) // vectors are parallel
                return 0.0f;

            float angle = Vector3.Angle(fromProj, toProj);
            // Negative when the rotation from fromProj to toProj goes against axis.
            if (Vector3.Angle(right, axis) > 90.0f)
            {
                return -angle;
            }
            return angle;
        }

        private static Vector3 ProjectPointOnPlane(Vector3 plane_origin, Vector3 plane_normal, Vector3 point)
        {
            Vector3 unitNormal = plane_normal.normalized;
            float distance = Vector3.Dot(point - plane_origin, unitNormal);
            return point - distance * unitNormal;
        }

        /// <summary>
        /// Interpolation between <paramref name="a"/> and <paramref name="b"/>.
        /// </summary>
        public static LogicalModifiers Lerp(LogicalModifiers a, LogicalModifiers b, float t)
        {
            return new LogicalModifiers(
                Mathf.Lerp(a.Pitch, b.Pitch, t),
                Mathf.Lerp(a.Roll, b.Roll, t),
                Mathf.Lerp(a.Heave, b.Heave, t)
            );
        }

        public Vector2 ToVector2()
        {
            // Uses the raw fields, so unlike the properties these values are not clamped.
            return new Vector2(this._pitch, this._roll);
        }
        public Vector3 ToVector3()
        {
            return new Vector3(this._pitch, this._roll, this._heave);
        }

        /// <summary>
        /// Calculate new modifiers from 2 objects' relation (using the "target" rotation, and the "target" to "local" distance)
        /// </summary>
        /// <param name="targetObject"> The object which will define final rotation </param>
        /// <param name="baseTransform"> The object which will be the base to reach the final rotation and position </param>
        public static LogicalModifiers FromTransforms(Transform targetObject, Transform baseTransform, DynamicPlatformDevice_Base device)
        {
            LogicalModifiers output = new LogicalModifiers(0, 0, 0);

            Plane planeX = new Plane(-targetObject.right, Vector3.zero);
            Plane planeZ = new Plane(targetObject.forward, Vector3.zero);
            Vector3 baseTransformUpVector = baseTransform.up;
            Vector3 projectedX = Vector3.ProjectOnPlane(baseTransformUpVector, planeX.normal);
            Vector3 projectedZ = Vector3.ProjectOnPlane(baseTransformUpVector, planeZ.normal);

            // Get pitch and roll angles projectedX projectedZ respecting the maximum movement's amplitude
            output.Pitch = device.MaxPitchAmplitude == 0 ? 0.0f : SignedAngle(targetObject.up, projectedX, planeX.normal) / (device.MaxPitchAmplitude / 2.0f);
            output.Roll = device.MaxRollAmplitude == 0 ? 0.0f : SignedAngle(targetObject.up, projectedZ, planeZ.normal) / (device.MaxRollAmplitude / 2.0f);

            // Get heave relative delta position respecting the maximum movement's amplitude
            output.Heave = device.MaxHeaveAmplitude == 0 ? 0.0f : (targetObject.position.y - baseTransform.position.y) / (device.MaxHeaveAmplitude / 2.0f);

            return output;
        }

        /// <summary>
        /// Calculate new modifiers from an object's relation with the horizontal.
        /// </summary>
        /// <param name="targetObject"> The object which will define final rotation </param>
        public static LogicalModifiers FromTransforms(Transform targetObject, DynamicPlatformDevice_Base device)
        {

            LogicalModifiers output = new LogicalModifiers(0, 0, 0);

            Plane planeX = new Plane(-targetObject.right, Vector3.zero);
            Plane planeZ = new Plane(targetObject.forward, Vector3.zero);
            // World up is the reference here, so the result is the tilt from horizontal.
            Vector3 baseTransformUpVector = Vector3.up;
            Vector3 projectedX = Vector3.ProjectOnPlane(baseTransformUpVector, planeX.normal);
            Vector3 projectedZ = Vector3.ProjectOnPlane(baseTransformUpVector, planeZ.normal);

            // Get pitch and roll angles projectedX projectedZ respecting the maximum movement's amplitude
            output.Pitch = device.MaxPitchAmplitude == 0 ? 0.0f : SignedAngle(targetObject.up, projectedX, planeX.normal) / (device.MaxPitchAmplitude / 2.0f);
            output.Roll = device.MaxRollAmplitude == 0 ? 0.0f : SignedAngle(targetObject.up, projectedZ, planeZ.normal) / (device.MaxRollAmplitude / 2.0f);

            // Get heave delta position respecting the maximum movement's amplitude
            output.Heave = device.MaxHeaveAmplitude == 0 ? 0.0f : targetObject.position.y / (device.MaxHeaveAmplitude / 2.0f);

            return output;
        }

        public override string ToString()
        {
            return $"MotionVR_LogicalModifiers {{ Pitch : {_pitch}, Roll : {_roll}, Heave : {_heave} }}";
        }
    }
}
