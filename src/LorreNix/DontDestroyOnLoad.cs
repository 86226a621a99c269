/*
 * Keeps the first instance's game object alive across scene loads, destroying the objects of later
 * instances, tracked through a static field.
 */
using UnityEngine;

namespace LorreNix
{
    public class DontDestroyOnLoad : MonoBehaviour
    {
        private static DontDestroyOnLoad _thisInstance;
        private void Awake()
        {
            if (_thisInstance == null)
                _thisInstance = this;
            else Destroy(gameObject);
            DontDestroyOnLoad(gameObject);
        }
    }
}
