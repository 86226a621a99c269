// The tracker manager template with its tracker prefab: the object each new tracker gets, its
// label standing for the tracker's model.
using Solvira.Device.Tracker;
using UnityEngine;

namespace Player
{
    public static partial class Templates
    {
        static TrackerManager TrackerManager()
        {
            var manager = Prefab<TrackerManager>("TrackerManager");
            var tracker = Ui.Go("Tracker");
            Ui.Text("Model", tracker.transform, "Vive tracker");
            Engine.MarkPrefab(tracker);
            Ui.Set(manager, "_trackerPrefab", tracker);
            return manager;
        }
    }
}
