// The test scene's device objects: the camera rig as SteamVR's play area, where the trackers go,
// with an object that follows tracker 0; the external device synchronisation with its hidden
// interface (audio device dropdown and apply button).
using Solvira.Device.Tracker;
using Solvira.Research;
using UnityEngine;
using UnityEngine.UI;
using Valve.VR;

namespace Player
{
    public static partial class TestScene
    {
        static partial void BuildDevices()
        {
            var camera = Camera.main;
            var rig = camera && camera.transform.parent ? camera.transform.parent.gameObject : Ui.Go("[CameraRig]");
            rig.AddComponent<SteamVR_PlayArea>();
            var follower = Ui.Add<Tracker>("Tracker0", rig.transform);
            Ui.Text("Label", follower.transform, "Follows tracker 0");

            var sync = Ui.Add<ExternalDeviceSynchronisation>("ExternalDeviceSynchronisation");
            sync.Interface = Ui.Go("Interface", sync.transform, false);
            Ui.Text("Title", sync.Interface.transform, "Synchronisation impulse: audio device");
            sync.AudioDeviceDropdown = Ui.Add<Dropdown>("AudioDeviceDropdown", sync.Interface.transform);
            Ui.Button("Apply", sync.Interface.transform, sync, nameof(ExternalDeviceSynchronisation.SendAudioImpulse));
        }
    }
}
