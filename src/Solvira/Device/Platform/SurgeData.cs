using System;
using UnityEngine;
using Solvira.Device.Platform.Internal.MotionVRPlus;

namespace Solvira.Device.Platform
{
    /// <summary>
    /// Device surge data class
    /// </summary>
    [Serializable]
    public class SurgeData
    {
        /// <summary>
        /// Unlike LogicalModifiers, the range is 0..1 and not signed.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float _surge;
        [SerializeField, Range(0f, 1f)] private float _speed;

        /// <summary>
        /// Relative surge position of the platform, between 0.0 and 1.0
        /// </summary>
        public float Surge
        {
            get => Mathf.Clamp01(_surge);
            set => _surge = Mathf.Clamp01(value);
        }
        /// <summary>
        /// Relative surge speed of the platform, between 0.0 and 1.0
        /// </summary>
        public float Speed
        {
            get => Mathf.Clamp01(_speed);
            set => _speed = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Device surge data constructor (surge, speed)
        /// </summary>
        public SurgeData(float surge, float speed)
        {
            this.Surge = surge;
            this.Speed = speed;
        }

        /// <summary>
        /// Device surge data copy constructor.
        /// </summary>
        public SurgeData(SurgeData other)
        {
            this.Surge = other.Surge;
            this.Speed = other.Speed;
        }

        /// <summary>
        /// Interpolation between <paramref name="a"/> and <paramref name="b"/>.
        /// </summary>
        public static SurgeData Lerp(SurgeData a, SurgeData b, float t)
        {
            return new SurgeData(
                Mathf.Lerp(a.Surge, b.Surge, t),
                Mathf.Lerp(a.Speed, b.Speed, t)
            );
        }

        /// <summary>
        /// Calculate new surge data from 2 objects' relation (using the "local" to "base" distance)
        /// </summary>
        /// <param name="localObject"> The object which will define final position </param>
        /// <param name="baseTransform"> The object which will be the base to reach the final position </param>
        public static SurgeData FromTransforms(Transform localObject, Transform baseTransform, DynamicSurgeDevice_MotionVRPlus device, float speed = 1)
        {
            var output = new SurgeData(0, 0f);

            // Get surge relative delta position respecting the maximum movement's amplitude
            output.Surge = ((localObject.position.z - baseTransform.position.z)) / device.MaxSurgeAmplitude;
            output.Speed = speed;

            Debug.Log($"SurgeFromTransform : {output.Surge}({localObject.position}{baseTransform.position})");
            return output;
        }

        public override string ToString()
        {
            return $"MotionVRPlusData {{ Surge : {_surge}, Speed : {_speed} }}";
        }

        public override int GetHashCode()
        {
            // From the same values that Equals compares.
            return HashCode.Combine(Surge, Speed);
        }

        public override bool Equals(object obj)
        {
            var other = obj as SurgeData;
            // Compared with exact float equality on the clamped values. Null or a different type
            // gives false.
            return Surge == other?.Surge && Speed == other?.Speed;
        }

        public static bool operator ==(SurgeData data1, SurgeData data2)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(data1, data2))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)data1 == null) || ((object)data2 == null))
            {
                return false;
            }

            // Return true if the fields match:
            return data1.Equals(data2);
        }
        public static bool operator !=(SurgeData data1, SurgeData data2)
        {
            return !(data1 == data2);
        }

    }
}
