// Stand-in for the Unity engine's scene manager, XR settings, quality settings and the video and
// render-pipeline types the scripts name. Scenes are built by code that the player registers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class QualitySettings { public static int vSyncCount { get; set; } = 1; }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded => true;
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> s_scenes = new List<(string, Action)>();
        static Scene s_active;
        static int? s_pending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static int sceneCountInBuildSettings => s_scenes.Count;

        /// <summary>The player registers each scene, in build order, with the code that builds it.</summary>
        public static void RegisterScene(string name, Action build) => s_scenes.Add((name, build));
        internal static void ResetState() { s_scenes.Clear(); s_active = default; s_pending = null; sceneLoaded = null; }

        public static Scene GetActiveScene() => s_active;
        /// <summary>Loads at the end of the frame, as Unity does: the old scene's objects go, but those kept by DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName) => LoadScene(s_scenes.FindIndex(s => s.name == sceneName));
        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_scenes.Count) { Debug.LogError($"Scene {sceneBuildIndex} couldn't be loaded because it has not been added to the build settings"); return; }
            s_pending = sceneBuildIndex;
        }

        /// <summary>Loads a scene now (the player's first scene, or a test's).</summary>
        public static void LoadSceneNow(int index)
        {
            foreach (var root in Engine.Roots().Where(r => !r.gameObject.dontDestroyOnLoad).ToList()) Engine.DestroyNow(root.gameObject);
            s_active = new Scene { name = s_scenes[index].name, buildIndex = index };
            Time.levelLoadTime = Time.time;
            Engine.BeginLoad();
            try { s_scenes[index].build(); }
            finally { Engine.EndLoad(); }
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
        internal static void LoadPending()
        {
            if (s_pending is int index) { s_pending = null; LoadSceneNow(index); }
        }
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool enabled { get; set; } = true;
        public static bool isDeviceActive => enabled;
        public static string loadedDeviceName => enabled ? "OpenVR" : "";
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour { }
}

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour { }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : Behaviour { }
}
