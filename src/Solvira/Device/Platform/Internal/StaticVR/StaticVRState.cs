/*
 * Base for device states; GetState reads the state's integer ID as a State value.
 */
using UnityEngine;
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public abstract class StaticVRState : StateMachine.State
    {
        public virtual State GetState()
        {
            return (State)GetStateID();
        }
    }
}
