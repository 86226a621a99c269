/*
 * Calls GPv3.Initialize when the object awakes, also in edit mode, and lets other code force it.
 */
using UnityEngine;
using Solvira.PatientManager;

[ExecuteInEditMode]
public class GPSynchronizer : MonoBehaviour
{


	
    void Awake()
    {
        this.Initialize(false);
    }



    public void Initialize(bool force = false)
    {
        GPv3.Initialize(force);
    }
	
}
