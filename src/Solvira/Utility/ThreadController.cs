using System;
using System.Threading;
using UnityEngine;

namespace Solvira.Utility
{
    /// <summary>
    /// Scene object owning one background thread, so a device search or a computation runs off the
    /// main thread and can be stopped from it.
    /// </summary>
    public class ThreadController : MonoBehaviour
    {
        private Thread _thread;

        /// <summary>Create the controller on a new object called name under parent</summary>
        public static ThreadController Instantiate(Transform parent, string name)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            return obj.AddComponent<ThreadController>();
        }

        /// <summary>
        /// Run work on a background thread, which never keeps the application from quitting. An
        /// interruption from StopThread ends it quietly; any other exception is logged and ends
        /// only this thread.
        /// </summary>
        public void StartThread(Action work)
        {
            _thread = new Thread(() => { try { work(); } catch (ThreadInterruptedException) { } catch (Exception e) { Debug.LogException(e); } });
            _thread.IsBackground = true;
            _thread.Start();
        }

        public bool IsRunning()
        {
            return _thread != null && _thread.IsAlive;
        }

        /// <summary>Interrupt the thread, which ends at its next sleep or wait</summary>
        public void StopThread()
        {
            _thread?.Interrupt();
        }
    }
}
