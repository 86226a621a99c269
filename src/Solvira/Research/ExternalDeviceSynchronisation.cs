/*
 * Opens a hidden panel on Ctrl+Shift+1 that lets the user pick an audio output device and play a
 * fixed impulse WAV on it. Each time the component is enabled, the dropdown is refilled from
 * DirectSoundOut.Devices and preselects the device whose GUID was saved in DeviceSettings;
 * selectedDropdownValue tracks later choices. SendAudioImpulse stores the chosen GUID and then
 * calls PlaySound. PlaySound starts a coroutine that plays the file through WaveOutEvent and polls
 * each frame until the player's position reaches the file length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using UnityEngine;
using UnityEngine.UI;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Solvira.Utility.Inputs;

namespace Solvira.Research
{
    public class ExternalDeviceSynchronisation : MonoBehaviour
    {

        /// <summary>
        /// Snapshot of one DirectSound device, whose ID is its list index minus one.
        /// </summary>
        [Serializable]
        public class AudioDevice
        {
            public int ID;
            public Guid Guid;
            public string ModuleName;
            public string Description;
            
            public AudioDevice(int ID, DirectSoundDeviceInfo device)
            {
                this.ID = ID;
                Guid = device.Guid;
                ModuleName = device.ModuleName;
                Description = device.Description;
            }

            /// <summary>
            /// Description is the text shown in the dropdown and in the device list logs.
            /// </summary>
            public override string ToString()
            {
                return Description;
            }
        }

        
        public GameObject Interface;
        public Dropdown AudioDeviceDropdown;
        /// <summary>
        /// Indexes both the dropdown options and the GetAudioDevices list, since both come from the
        /// same enumeration; it stays -1 when no devices were found.
        /// </summary>
        private int selectedDropdownValue = -1;
        private UnblockingInput UnblockingInput;

        public bool Verbose = false;

        /// <summary>
        /// Unity Start method.
        /// </summary>
        public void Start()
        {
            UnblockingInput = new UnblockingInput();
            if (Verbose)
                Debug.Log("[ExtDevSync] " + GetAudioDeviceListToString());
        }
        
        /// <summary>
        /// Unity OnEnable method.
        /// </summary>
        private void OnEnable()
        {
            AudioDeviceDropdown.ClearOptions();
            var devices = GetAudioDevices();
            // Listeners are removed before value is assigned, so the assignment below cannot
            // trigger a previous handler.
            AudioDeviceDropdown.onValueChanged.RemoveAllListeners();
            AudioDeviceDropdown.AddOptions(devices.Select(x => x.ToString()).ToList());
            // FindIndex gives -1 when no GUID matches or the settings are null; with three
            // devices, no match is clamped to 0 and a match at index 2 stays 2.
            selectedDropdownValue = devices.FindIndex(x => x.Guid.ToString() == DeviceSettings.Singleton?.research?.researchImpulsionDevice);
            if (AudioDeviceDropdown.options.Count > 0)
            {
                selectedDropdownValue = Mathf.Clamp(selectedDropdownValue, 0, AudioDeviceDropdown.options.Count - 1);
                AudioDeviceDropdown.value = selectedDropdownValue;
            }
            // Added only after the initial value is set, so only user changes reach it.
            AudioDeviceDropdown.onValueChanged.AddListener(delegate(int value) { selectedDropdownValue = value; });
        }
        
        /// <summary>
        /// Unity Update method called every frame. Used to catch CTRL + SHIFT + 1 key combination.
        /// </summary>
        private void Update() 
        {
            if (UnblockingInput.IsControlPressed() && UnblockingInput.IsShiftPressed() && UnblockingInput.GetKeyDown(KeyCode.Alpha1))
                Interface.SetActive(true);
        }

        /// <summary>
        /// Called by clicking on apply button send a pre-loaded sound signal to
        /// the selected audio device.
        /// </summary>
        public void SendAudioImpulse()
        {
            // ElementAtOrDefault returns null for -1 or any out-of-range index, for example when
            // no devices existed at enable time.
            var device = GetAudioDevices().ElementAtOrDefault(selectedDropdownValue);
            if (device == null)
            {
                if (Verbose)
                    Debug.LogError("[ExtDevSync] Can't find device " + selectedDropdownValue 
                                   + ": Null reference exception.\n" + GetAudioDeviceListToString());
                return;
            }
            // The GUID is saved before the file check in PlaySound, so the choice persists even if
            // the sound cannot play.
            DeviceSettings.Singleton.research.researchImpulsionDevice = device.Guid.ToString();
            FileLoader.SaveDeviceSettings();
            PlaySound();
        }

        /// <summary>
        /// Retrieves the list of AudioDevice list on this computer.
        /// </summary>
        /// <returns>List of AudioDevice.</returns>
        internal List<AudioDevice> GetAudioDevices()
        {
            var deviceList = new List<AudioDevice>();
            // Enumerates afresh on each call, so the list reflects devices present at that moment.
            var devices = DirectSoundOut.Devices.ToList();
            for (var i=0; i<devices.Count; i++)
                deviceList.Add(new AudioDevice(i - 1, devices[i]));
            return deviceList;
        }
        
        /// <summary>
        /// Retrieves a string containing the list of AudioDevice found.
        /// </summary>
        internal string GetAudioDeviceListToString()
        {
            string result = "Audio device found on the computer:";
            foreach (var device in GetAudioDevices())
                result += "\n  " + device.ToString();
            return result;
        }

        /// <summary>
        /// Call _PlaySoundOnDevice function from a Coroutine.
        /// </summary>
        internal void PlaySound()
        {
            var filePath = Application.streamingAssetsPath + "/ExternalDeviceSynchronisation/impulse.wav";
            if (!File.Exists(filePath))
            {
                if (Verbose)
                    Debug.LogError("[ExtDevSync] Can't find file " + filePath);
                return;
            }
            // Runs as a coroutine so waiting for playback spans frames instead of blocking one.
            StartCoroutine(_PlaySoundOnDevice(filePath));
        }

        /// <summary>
        /// Plays an audio file from file path on a device from device index.
        /// </summary>
        /// <param name="audioFilePath">Audio file path to play.</param>
        internal System.Collections.IEnumerator _PlaySoundOnDevice(string audioFilePath)
        {
            using (var audioFileReader = new NAudio.Wave.AudioFileReader(audioFilePath))
            using (var audioPlayer = new WaveOutEvent())
            {
                // Uses the same minus-one offset as AudioDevice.ID, so dropdown 0 gives -1 and
                // dropdown 3 gives 2; the saved GUID is not used to choose the output.
                audioPlayer.DeviceNumber = selectedDropdownValue - 1;
                audioPlayer.Init(audioFileReader);
                audioPlayer.Play();
                var devices = GetAudioDevices();
                if (Verbose)
                    Debug.Log("[ExtDevSync] Play audio file on device " + devices[selectedDropdownValue].ToString());
                // Reader length in bytes; the loop compares the player's reported position against
                // it once per frame.
                var duration = audioFileReader.Length;
                while (audioPlayer.GetPosition() < duration)              
                    yield return new WaitForEndOfFrame();
                if (Verbose)
                    Debug.Log("[ExtDevSync] Audio file played !");
            }
            // Reached after the using blocks have disposed the player and reader.
            yield return null;
        }
    }
}
