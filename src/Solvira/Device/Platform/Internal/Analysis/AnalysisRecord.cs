/*
 * Collects a time-stamped series of headset and platform samples for one session and feeds them to
 * an AnalysisResult. Record keeps a sample only when it differs from the previous one, and updates
 * the running simple results as it goes. Compute then runs the advanced analysis over the whole
 * kept list. GetResult hands back that same result object, so call Compute before reading advanced
 * values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Solvira.Device.Platform.Internal.MotionVR;

namespace Solvira.Device.Platform.Internal.Analysis
{
    /// <summary>
    /// An Analysis Record stores all informations about the user behaviors during the scenario, such as position, front back movements, etc.
    /// </summary>
    [Serializable]
    public class AnalysisRecord
    {
        public float TotalSeconds
        {
            get
            {
                // Returns 0 rather than throwing when no start time is set.
                if (!_startDate.HasValue) return 0;
                return (float)(DateTime.Now - _startDate.Value).TotalSeconds;
            }
        }
        
        public int Count => _recordedData.Count;

        private DateTime? _startDate = null;
        private List<RecordedData> _recordedData = new();
        private AnalysisResult _analysisResult;

        public AnalysisRecord()
        {
            _startDate = DateTime.Now;
            _recordedData = new();
            _analysisResult = new();
        }

        public void Record(bool isStaticVRReady, Vector2 staticVRCoG, Vector2 staticVRRealCoG, bool isMotionVRReady, LogicalModifiers motionVRLogicialModifiers, bool isMotionVRPlusReady, float motionVRPlusSurge, Vector3 cameraLocalPosition, Quaternion cameraLocalRotation)
        {
            var dataRecord = new RecordedData(DateTime.Now, isStaticVRReady, staticVRCoG, staticVRRealCoG, isMotionVRReady, motionVRLogicialModifiers, isMotionVRPlusReady, motionVRPlusSurge, cameraLocalPosition, cameraLocalRotation);

            // Consecutive near-duplicate samples are dropped, so Count reports distinct changes
            // rather than calls, and the simple results never take in a repeated sample twice.
            if (_recordedData.Count == 0 || !_recordedData[^1].EqualsApproximatly(dataRecord))
            {
                _recordedData.Add(dataRecord);
                _analysisResult.UpdateSimpleResults(dataRecord);
            }
        }

        public void Compute()
        {
            _analysisResult.ComputeAdvancedResults(_recordedData);
        }

        public AnalysisResult GetResult()
        {
            return _analysisResult;
        }
    }
}
