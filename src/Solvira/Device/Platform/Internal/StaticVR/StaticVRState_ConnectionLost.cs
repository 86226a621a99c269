/*
 * Repeats the platform search, but after base Enter resets the timeout to 15 s, it raises it to 60
 * s.
 */
using Solvira.Utility;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class StaticVRState_ConnectionLost : StaticVRState_Research
    {
        override public void Enter()
        {
            base.Enter();
            duration = 60f;
        }

        override public int GetStateID()
        {
            return (int)State.ConnectionLost;
        }
    }
}
