/*
 * Two MonoBehaviour bases giving each subclass T one static instance, kept separately per closed
 * generic type. Awake registers the first object, Instance falls back to a scene search when
 * nothing is registered, and OnDestroy clears the slot only for the registered object. The
 * persistent variant keeps its object across scene loads and destroys later duplicates; the plain
 * variant only logs them.
 */
using UnityEngine;

namespace Solvira
{
    public class PersistentSingleton<T> : MonoBehaviour where T : PersistentSingleton<T>
    {
        private static T _instance;

        public static T Instance 
        { 
            get   
            {
                if (_instance == null)
                {
                    try
                    {
                        // Any exception from the search is swallowed, so Instance can still return
                        // null.
                        _instance = FindObjectOfType<T>(); 
                    }
                    catch
                    {
                    }
                }
                return _instance;
            }
            
        }

        /// <summary>
        /// Subclasses overriding Awake call base.Awake and return early when this is true, since
        /// the duplicate's gameObject is already set for destruction.
        /// </summary>
        public bool DuplicatedSingleton => _instance != this;

        public static bool IsInitialized => _instance != null;

        protected virtual void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Debug.LogError("Duplication of a PersistantSingleton, this is not allowed.", this);
                Debug.LogWarning("Please check the addition of the DuplicatedSingleton check in the Awake function of the inherited class", this);
                Destroy(gameObject);

                return;
            }

            _instance = (T)this;
            DontDestroyOnLoad(gameObject);
        }

        protected virtual void OnDestroy()
        {
            // Only the registered object clears the slot, so destroying a rejected duplicate
            // leaves the real instance in place.
            if (_instance == this) _instance = null;
        }
    }

    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance         
        {
            get
            {
                if (_instance == null)
                {
                    try
                    {
                        _instance = FindObjectOfType<T>();
                    }
                    catch
                    {
                    }
                    
                }
                return _instance;
            }
        }

        public static bool IsInitialized => _instance != null;

        protected virtual void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Debug.LogError("Duplication of a Singleton, this is not allowed", this);
                return;
            }
            
            _instance = (T)this;
        }
        
        protected virtual void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
