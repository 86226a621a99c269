using System;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    /// <summary>
    /// Load cells of one plate; a zone is the sum of its corners.
    /// </summary>
    [Flags]
    public enum PlatformWeightFlag
    {
        FrontLeft = 1,
        FrontRight = 2,
        RearLeft = 4,
        RearRight = 8,
        Front = FrontLeft | FrontRight,
        Rear = RearLeft | RearRight,
        Left = FrontLeft | RearLeft,
        Right = FrontRight | RearRight,
        Total = Front | Rear
    }

    /// <summary>
    /// Zone of the plate pair: Left and Right are whole plates, Front and Rear span both.
    /// </summary>
    public enum WeightFlag
    {
        Front,
        Rear,
        Left,
        Right,
        Total
    }

    /// <summary>
    /// One-byte commands sent to a KFORCE plate.
    /// </summary>
    public enum StaticVRByteCode : byte
    {
        GET_NAME = (byte)'n',
        SET_FREQUENCY_75HZ = (byte)'f',
        START_SOLVIRA_PROTOCOL = (byte)'p',
        START_DATAFLOW = (byte)'s',
        STOP_DATAFLOW = (byte)'x'
    }

    /// <summary>
    /// Per-direction factors of a force plate (1 leaves a direction as measured) and the left and
    /// right balance (0.5 is centred).
    /// </summary>
    [Serializable]
    public class SensitiveFactors
    {
        public float Rear;
        public float Front;
        public float Left;
        public float Right;
        public float Balance;

        public SensitiveFactors(float rear, float front, float left, float right, float balance)
        {
            Rear = rear;
            Front = front;
            Left = left;
            Right = right;
            Balance = balance;
        }
    }
}
