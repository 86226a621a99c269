/*
 * One captured sample: its time, the static centre of gravity in normalised and real units, motion
 * modifiers, a surge value and the camera's local pose, with a ready flag per source.
 * EqualsApproximatly compares two samples within tolerances.
 */
using System;
using UnityEngine;


namespace Solvira.Device.Platform.Internal.Analysis
{
    [Serializable]
    public class RecordedData
    {
        public DateTime date;

        public bool isStaticVRReady;
        public Vector2 staticVRCoG;
        public Vector2 staticVRRealCoG;

        public bool isMotionVRReady;
        public LogicalModifiers motionVRLogicialModifiers;

        public bool isMotionVRPlusReady;
        public float motionVRPlusSurge;

        public Vector3 cameraLocalPosition;
        public Quaternion cameraLocalRotation;

        public RecordedData(DateTime date, bool isStaticVRReady, Vector2 staticVRCoG, Vector2 staticVRRealCoG, bool isMotionVRReady, LogicalModifiers motionVRLogicialModifiers, bool isMotionVRPlusReady, float motionVRPlusSurge, Vector3 cameraLocalPosition, Quaternion cameraLocalRotation)
        {
            this.date = date;
            this.isStaticVRReady = isStaticVRReady;
            this.staticVRCoG = staticVRCoG;
            this.staticVRRealCoG = staticVRRealCoG;
            this.isMotionVRReady = isMotionVRReady;
            this.motionVRLogicialModifiers = motionVRLogicialModifiers;
            this.isMotionVRPlusReady = isMotionVRPlusReady;
            this.motionVRPlusSurge = motionVRPlusSurge;
            this.cameraLocalPosition = cameraLocalPosition;
            this.cameraLocalRotation = cameraLocalRotation;
        }

        /// <summary>
        /// Samples less than a millisecond apart count as equal whatever their values. Otherwise
        /// they are equal only if the normalised CoG, the modifiers as vectors and the surge all
        /// lie within their tolerances, 0.001 by default. Ready flags, real CoG and camera pose are
        /// not compared.
        /// </summary>
        public bool EqualsApproximatly(RecordedData other, float staticVRDistance = 0.001f, float motionVRDistance = 0.001f, float motionVRPlusDistance = 0.001f)
        {
            if(Mathf.Abs((float)(date - other.date).TotalSeconds) < 0.001f) { return true; }
            if (Vector2.Distance(staticVRCoG, other.staticVRCoG) > staticVRDistance  || Vector3.Distance(motionVRLogicialModifiers.ToVector3(), other.motionVRLogicialModifiers.ToVector3()) > motionVRDistance ||
                Mathf.Abs(motionVRPlusSurge - other.motionVRPlusSurge) > motionVRPlusDistance) { return false; }

            return true;
        }

    }
}
