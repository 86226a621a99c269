// Stand-in for the ForceSeatMI SDK (MotionSystems): a seat that is always there while the handle
// lives. It records whether motion control is begun and keeps the last top-table position sent,
// and says on standard output when either changes.
using System.Runtime.InteropServices;

namespace MotionSystems
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FSMI_TopTablePositionLogical
    {
        public byte structSize;
        public uint mask;
        public byte state;
        public short roll;
        public short pitch;
        public short heave;
    }

    public class ForceSeatMI
    {
        /// <summary>Whether motion control is begun on the seat.</summary>
        public static bool MotionControlStarted { get; private set; }
        /// <summary>The last top-table position sent to the seat.</summary>
        public static FSMI_TopTablePositionLogical LastTopTablePosition { get; private set; }

        bool _loaded = true;

        public bool IsLoaded() => _loaded;

        public bool BeginMotionControl()
        {
            System.Console.WriteLine("ForceSeatMI motion control begun");
            return MotionControlStarted = _loaded;
        }

        public bool EndMotionControl()
        {
            System.Console.WriteLine("ForceSeatMI motion control ended");
            MotionControlStarted = false;
            return _loaded;
        }

        public bool SendTopTablePosLog(ref FSMI_TopTablePositionLogical position)
        {
            if (_loaded && !position.Equals(LastTopTablePosition))
                System.Console.WriteLine($"ForceSeatMI top table: pitch {position.pitch}, roll {position.roll}, heave {position.heave}");
            if (_loaded)
                LastTopTablePosition = position;
            return _loaded;
        }

        public void Dispose()
        {
            _loaded = false;
        }
    }
}
