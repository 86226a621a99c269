/*
 * Keeps one instantiated prefab per SteamVR tracker serial number under the play area. Awake
 * subscribes to device connection events, and Start scans OpenVR indices 0 to 15 for trackers that
 * were already present. OnDeviceConnected keeps two maps in step, one from OpenVR index to
 * TrackerInfo and one from serial to index, and raises the new, reconnected or disconnected
 * events. Each frame, Update moves every Tracker component under the container onto the
 * representation of the matching connected tracker, or hides it. Index lookups count connected
 * trackers only, in dictionary enumeration order, unless showDisconnected is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Events;

using Valve.VR;

namespace Solvira.Device.Tracker
{
    public class TrackerManager : PersistentSingleton<TrackerManager>
    {
        /// <summary>
        /// Each event receives the tracker's representation GameObject, after both maps have been
        /// updated.
        /// </summary>
        public UnityEventGameObject NewTrackerConnected = new UnityEventGameObject();
        public UnityEventGameObject TrackerReconnected = new UnityEventGameObject();
        public UnityEventGameObject TrackerDisconnected = new UnityEventGameObject();

        /// <summary>
        /// A concrete serializable subclass of the generic UnityEvent, which Unity needs in order
        /// to show the event in the inspector.
        /// </summary>
        [Serializable]
        public class UnityEventGameObject : UnityEvent<GameObject> { }

        /// <summary>
        /// If this is left null, no tracker is ever registered, because OnDeviceConnected refuses
        /// to create new entries and reconnects need an existing one.
        /// </summary>
        [Tooltip("The tracker prefab which will be instantiated when a new tracker is connected(containing for example the model of the tracker).")]
        [SerializeField] private GameObject _trackerPrefab = null;

        /// <summary>
        /// Because this is a struct, values read from _trackers are copies, so changes such as
        /// Connected = false only take effect once written back into the dictionary.
        /// </summary>
        public struct TrackerInfo
        {
            public bool Connected;
            public string SerialNumber;
            public GameObject Representation;
            public SteamVR_TrackedObject TrackedObjectComponent;
        }

        /// <summary>
        /// Keyed by OpenVR device index and holding both connected and disconnected trackers.
        /// </summary>
        private Dictionary<uint, TrackerInfo> _trackers = new Dictionary<uint, TrackerInfo>();
        /// <summary>
        /// Reverse map from serial to the key in _trackers; every serial here has an entry there,
        /// which the reconnect path relies on.
        /// </summary>
        private Dictionary<string, uint> _serialNumberToIndex = new Dictionary<string, uint>();

        /// <summary>
        /// Looked up lazily; while no SteamVR_PlayArea exists it stays null, so the search runs
        /// again on every access, including each Update.
        /// </summary>
        private static Transform _trackerContainer;
        private static Transform TrackerContainer
        {
            get {
                if (_trackerContainer == null)
                { // Dynamically fetch it from the scene
                    _trackerContainer = FindObjectOfType<SteamVR_PlayArea>()?.transform;
                }
                return _trackerContainer;
            }
        }

        /// <summary>
        /// Falls back to false when there is no project or no package data.
        /// </summary>
        public static bool Verbose => Tools.Projects.GetProject()?.PackageData?.tracker_verbose ?? false;

        /// <summary>
        /// A duplicate instance, as flagged by the base class, returns before the maps are reset
        /// and before it subscribes to events.
        /// </summary>
        protected override void Awake()
            {
            base.Awake();

            if (DuplicatedSingleton)
                return;

            // This only logs; detection still starts.
            if (_trackerPrefab == null)
                SolviraPackageDebug.LogError("Can't start trackers detection", "Tracker prefab not set !", nameof(TrackerManager));

            _trackers = new Dictionary<uint, TrackerInfo>();
            _serialNumberToIndex = new Dictionary<string, uint>();
            // Start covers the devices that were present before this subscription.
            SteamVR_Events.DeviceConnected.Listen(OnDeviceConnected);
        }

        private void Start()
        {
            // Without a play area, representations are instantiated with a null parent at the
            // scene root, and Update does nothing because it searches only under the container.
            if (TrackerContainer == null)
            {
                SolviraPackageDebug.LogWarning("Can't find the CameraRig", "Trackers will be created under the scene's root.", Verbose, nameof(TrackerManager));
            }
            // Initialize already connected trackers
            for (uint i = 0; i < 16; ++i)
            {
                (string serialNumber, var serialNumberError) = GetSerialNumber(i);
                // A failed serial read at an index is treated as meaning no device is there.
                if (serialNumberError == ETrackedPropertyError.TrackedProp_Success) //Make sure the device exists
                {
                    (bool isTracker, _) = IsTracker(i);
                    // Trackers already in the serial map, for example those reported by an event
                    // after Awake, are skipped. The real connection state is passed on, so a
                    // present but disconnected tracker goes to the disconnect branch, which
                    // ignores unknown indices.
                    if (isTracker && !_serialNumberToIndex.ContainsKey(serialNumber))
                        OnDeviceConnected((int)i, IsDeviceConnected(i));
                }
            }
        }

        /// <summary>
        /// Components must be searched again every frame because they move between the container
        /// and the representations, which are themselves children of the container.
        /// </summary>
        private void Update()
        {
            if (TrackerContainer)
            {
                Tracker[] trackTrackers = this.GetRecursiveComponentsInChildren<Tracker>(TrackerContainer);
                foreach (Tracker trackTracker in trackTrackers)
                {
                    // This is the copy of Tracker.SteamVR_TrackedObject, because it doesn't have an update event...
                    TrackerInfo? trackerInfo = trackTracker.index >= GetTrackersCount() ? null : GetTrackerInfo(trackTracker.index);
                    // The component's index is a position among connected trackers. For example,
                    // with entries at OpenVR indices 3 (disconnected) and 5 (connected), index 0
                    // follows tracker 5 and index 1 is hidden; checking the range first avoids
                    // GetTrackerInfo's error log.
                    if (trackerInfo != null && trackerInfo.Value.Connected)
                    {
                        trackTracker.transform.SetParent(trackerInfo.Value.Representation.transform);
                        trackTracker.gameObject.SetActive(true);
                    }
                    else
                    {
                        // Keep the tracker under the SteamVR_PlayArea so the copy is consistentend
                        trackTracker.transform.SetParent(TrackerContainer);
                        trackTracker.gameObject.SetActive(false);
                    }
                    // After reparenting, zeroing the local pose makes the component sit exactly on
                    // its parent's pose.
                    trackTracker.transform.localPosition = Vector3.zero;
                    trackTracker.transform.localRotation = Quaternion.identity;
                }
            }
        }

        /// <summary>
        /// Counts connected trackers only, or returns 0 when there is no instance.
        /// </summary>
        public static int Count => Instance?.GetTrackersCount() ?? 0;

        /// <summary>
        /// Checking against Count first makes out-of-range calls return null without the error that
        /// the instance method logs.
        /// </summary>
        public static Transform GetTracker(uint index)
        {
            // This accessor don't show disconnected trackers
            if (index >= Count)
                return null;
            return Instance?.GetTracker(index, false);
        }

        /// <summary>
        /// Builds a filtered list on every call; the connected count is the default bound used by
        /// the index accessors.
        /// </summary>
        internal int GetTrackersCount(bool showDisconnected = false)
        {
            if (showDisconnected)
                return _trackers.Count;
            return _trackers.Values.ToList().FindAll(x => x.Connected).Count;
        }

        internal Transform GetTracker(uint index, bool showDisconnected = false)
        {
            if (index < 0 || index >= GetTrackersCount(showDisconnected))
            {
                SolviraPackageDebug.LogError("Can't get tracker", "Index out of range !", nameof(TrackerManager));
                return null;
            }

            // Here the index is a position in the enumeration of the values, not an OpenVR index;
            // with showDisconnected every entry counts, otherwise only connected ones.
            if (showDisconnected)
                return _trackers.Values.ToList()[(int)index].Representation?.transform;
            return _trackers.Values.ToList().FindAll(x => x.Connected)[(int)index].Representation?.transform;
        }

        /// <summary>
        /// Returns a copy of the entry, or null with a logged error when the index is beyond the
        /// chosen list.
        /// </summary>
        public TrackerInfo? GetTrackerInfo(uint index, bool showDisconnected = false)
        {
            if (index < 0 || index >= GetTrackersCount(showDisconnected))
            {
                SolviraPackageDebug.LogError("Can't get tracker", "Index out of range !", nameof(TrackerManager));
                return null;
            }

            if (showDisconnected)
                return _trackers.Values.ToList()[(int)index];
            return _trackers.Values.ToList().FindAll(x => x.Connected)[(int)index];
        }

        /// <summary>
        /// Collects T from this transform and all its descendants depth-first; Union drops repeated
        /// references, and the list is rebuilt at each level.
        /// </summary>
        private T[] GetRecursiveComponentsInChildren<T>(Transform transform)
        {
            List<T> components = transform.GetComponents<T>().ToList();
            foreach (Transform child in transform)
                components = components.Union(GetRecursiveComponentsInChildren<T>(child)).ToList();

            return components.ToArray();
        }

        /// <summary>
        /// Serves both the SteamVR event and Start's scan; the index is cast to uint and used as
        /// the key in _trackers.
        /// </summary>
        private void OnDeviceConnected(int steamVRIndex, bool connected)
        {
            if (OpenVR.System == null)
            {
                SolviraPackageDebug.LogError("Can't initialized TrackerMaganer !", "OpenVR system not found but needed.", nameof(TrackerManager));
                return;
            }

            uint openVRIndex = (uint)steamVRIndex;
            if (connected)
            {
                (bool isTracker, _) = IsTracker((uint)steamVRIndex);

                // The disconnect branch needs no such check, because it only acts on indices
                // already in _trackers.
                if (!isTracker)
                    return;

                (string serialNumber, var serialNumberError) = GetSerialNumber(openVRIndex);
                // Without a serial, the tracker cannot be matched to an earlier connection, so it
                // is not registered.
                if (serialNumberError != ETrackedPropertyError.TrackedProp_Success)
                {
                    SolviraPackageDebug.LogError("Cannot get informations about connected tracker.", "Reason: " + serialNumberError.ToString(), nameof(TrackerManager));
                    return;
                }

                SolviraPackageDebug.Log("Tracker connected", "Index:" + steamVRIndex + " (" + serialNumber + ")", Verbose, nameof(TrackerManager));

                TrackerInfo info;
                UnityEventGameObject eventToInvoke;

                // Reuses the existing representation. The old entries are removed from both maps
                // because the tracker may return at a different OpenVR index; they are re-added
                // below under the current one.
                if (_serialNumberToIndex.TryGetValue(serialNumber, out uint trackerIndex))
                { // tracker was connected and disconnected in the past
                    info = _trackers[trackerIndex];
                    info.Representation.SetActive(true);
                    _trackers.Remove(_serialNumberToIndex[serialNumber]);
                    _serialNumberToIndex.Remove(serialNumber);
                    eventToInvoke = TrackerReconnected;
                }
                else
                { // new tracker
                    if (_trackerPrefab == null)
                    {
                        SolviraPackageDebug.LogError("Can't instantiate connected tracker", "Tracker prefab not set !", Verbose, nameof(TrackerManager));
                        return;
                    }

                    // The representation is parented under the play area, where Update looks for
                    // Tracker components; the serial suffix keeps instance names distinct.
                    info.SerialNumber = serialNumber;
                    info.Representation = GameObject.Instantiate(_trackerPrefab, TrackerContainer);
                    info.Representation.name = _trackerPrefab.name + "_" + serialNumber;
                    info.TrackedObjectComponent = info.Representation.AddComponent<SteamVR_TrackedObject>();
                    eventToInvoke = NewTrackerConnected;
                }

                // After a reconnect, the current index may differ from the one the component
                // followed before.
                info.TrackedObjectComponent.SetDeviceIndex(steamVRIndex);
                info.Connected = true;
                // A different tracker may reuse the index of one that left. The one that left is
                // forgotten, so it counts as new if it comes back.
                if (_trackers.TryGetValue(openVRIndex, out TrackerInfo previous))
                {
                    _trackers.Remove(openVRIndex);
                    _serialNumberToIndex.Remove(previous.SerialNumber);
                }
                // Neither Add meets an existing key: the index was cleared just above, and the
                // serial was either removed in the reconnect branch or never present.
                _trackers.Add(openVRIndex, info);
                _serialNumberToIndex.Add(info.SerialNumber, openVRIndex);
                eventToInvoke.Invoke(info.Representation);
            }
            else
            {
                // Disconnected entries stay in both maps with Connected false, so a later
                // reconnect is recognised by serial, unless another tracker took the index.
                if (_trackers.TryGetValue(openVRIndex, out TrackerInfo info))
                {
                    // Indices that were never registered raise no event.
                    SolviraPackageDebug.Log("Tracker disconnected", "Index:" + openVRIndex, Verbose, nameof(TrackerManager));
                    info.Representation.SetActive(false);
                    info.Connected = false;

                    _trackers[openVRIndex] = info;

                    TrackerDisconnected.Invoke(info.Representation);
                }
            }
        }

        private static bool IsDeviceConnected(uint openVRIndex)
        {
            return OpenVR.System.IsTrackedDeviceConnected(openVRIndex);
        }

        /// <summary>
        /// Any exception from the OpenVR call, including a null OpenVR.System, becomes
        /// InvalidOperation, which Start's scan treats as an empty index. The serial is returned
        /// only on success and is otherwise null.
        /// </summary>
        private static (string serialNumber, ETrackedPropertyError error) GetSerialNumber(uint openVRIndex)
        {
            try
            {
                const int bufferSize = 64;
                var propertyValue = new System.Text.StringBuilder(bufferSize);
                var error = ETrackedPropertyError.TrackedProp_Success;
                OpenVR.System.GetStringTrackedDeviceProperty(openVRIndex, ETrackedDeviceProperty.Prop_SerialNumber_String, propertyValue, bufferSize, ref error);
                return (error == ETrackedPropertyError.TrackedProp_Success ? propertyValue.ToString() : null, error);
            }
            catch (Exception)
            {
                return (serialNumber: null, error: ETrackedPropertyError.TrackedProp_InvalidOperation);
            }
        }

        /// <summary>
        /// Unlike GetSerialNumber, this catches no exceptions, so callers need OpenVR.System to be
        /// non-null.
        /// </summary>
        private static (string renderModelName, ETrackedPropertyError error) GetRenderModelName(uint openVRIndex)
        {
            const int bufferSize = 64;
            var propertyValue = new System.Text.StringBuilder(bufferSize);
            var error = ETrackedPropertyError.TrackedProp_Success;
            OpenVR.System.GetStringTrackedDeviceProperty(openVRIndex, ETrackedDeviceProperty.Prop_RenderModelName_String, propertyValue, bufferSize, ref error);
            return (error == ETrackedPropertyError.TrackedProp_Success ? propertyValue.ToString() : null, error);
        }

        /// <summary>
        /// A device counts as a tracker only if its render model name contains lowercase "tracker"
        /// and its class is GenericTracker or Controller. A failed name read returns false together
        /// with the error.
        /// </summary>
        private static (bool isTracker, ETrackedPropertyError error) IsTracker(uint openVRIndex)
        {
            var deviceClass = OpenVR.System.GetTrackedDeviceClass(openVRIndex);
            (string renderModelName, var error) = GetRenderModelName(openVRIndex);
            if (error != ETrackedPropertyError.TrackedProp_Success)
            {
                return (isTracker: false, error);
            }
            else
            {
                return (isTracker: renderModelName.Contains("tracker") && (deviceClass == ETrackedDeviceClass.GenericTracker
                        || deviceClass == ETrackedDeviceClass.Controller), error: ETrackedPropertyError.TrackedProp_Success);
            }
        }
    }
}
