// The tracker manager template with its tracker prefab.
using Solvira.Device.Platform.Internal;
using Solvira.Device.Platform.Internal.Analysis;
using Solvira.Device.Tracker;
using Solvira.Tools;
using Solvira.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static partial class Templates
    {
        static TrackerManager TrackerManager()
        {
            var manager = Prefab<TrackerManager>("TrackerManager");
            var tracker = Ui.Go("Tracker", manager.transform);
            Ui.Set(manager, "_trackerPrefab", tracker);
            return manager;
        }
    }
}
