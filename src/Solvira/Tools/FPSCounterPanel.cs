/*
 * Shows a frames-per-second readout in a UI Text, computed from a sliding window of about one
 * second of unscaled frame times. In edit mode it only shows or hides the label's parent according
 * to hideInEditor. In play mode the project's configured key toggles that parent. Update appends
 * each frame time, trims the window, then refreshes the text and colour at most about twice a
 * second while the label is active.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
namespace Solvira.Tools
{
    [ExecuteAlways]
    public class FPSCounterPanel : MonoBehaviour
    {
        public Text Label;
        public bool hideInEditor = true;
        List<float> _unscaledDeltaTimes = new List<float>();
        float _timeSinceLastRefresh = 1f;

        KeyCode TriggerKey => Projects.GetProject().PackageData.FPSPanel_KeyCode;

        private void Start()
        {
            Label.transform.parent.gameObject.SetActive(false);
        }

        void Update()
        {
            if (!Application.isPlaying)
            {
                Label.transform.parent.gameObject.SetActive(!hideInEditor);
                return;
            }

            if (Input.GetKeyDown(TriggerKey))
            {
                Debug.Log(TriggerKey.ToString());
                Label.transform.parent.gameObject.SetActive(!Label.transform.parent.gameObject.activeSelf);
            }
            _unscaledDeltaTimes.Add(Time.unscaledDeltaTime);
            // Keeps a sliding window of about one second of frame times, and at least the last
            // one. Each new frame drops the oldest ones.
            while (RecordedDuration() > 1f && _unscaledDeltaTimes.Count > 1)
                _unscaledDeltaTimes.RemoveAt(0);

            if (CanBeRefreshed())
            {
                // FPS is the inverse of the mean frame time in the window. For example, an average
                // of 0.0125 s gives 80, which shows yellow: only values above 80 are green, values
                // above 60 are yellow, and 60 or below is red.
                int fps = Mathf.RoundToInt(1f / RecordedAverage());
                Label.text = "FPS: " + fps;
                Label.color = fps > 80 ? Color.green : fps > 60 ? Color.yellow : Color.red;

            }
        }

        float RecordedDuration()
        {
            float duration = 0f;
            for (int i = 0; i < _unscaledDeltaTimes.Count; i++)
            {
                duration += _unscaledDeltaTimes[i];
            }
            return duration;
        }
        float RecordedAverage()
        {
            float sum = 0f;
            for (int i = 0; i < _unscaledDeltaTimes.Count; i++)
            {
                sum += _unscaledDeltaTimes[i];
            }

            return sum / _unscaledDeltaTimes.Count;
        }
        bool CanBeRefreshed()
        {
            // While the label is inactive the timer is held at 1, so the first frame after it
            // becomes active refreshes at once instead of waiting half a second.
            _timeSinceLastRefresh = Label.gameObject.activeSelf ? _timeSinceLastRefresh + Time.unscaledDeltaTime : 1f;
            bool ret = Label.gameObject.activeSelf && _timeSinceLastRefresh > 0.5f;
            if (ret)
                _timeSinceLastRefresh = 0f;
            return ret;
        }
    }
}
