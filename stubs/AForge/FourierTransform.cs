// Stand-in for AForge.NET's AForge.Math.FourierTransform: an in-place radix-2 FFT.
// Forward uses exp(-2*pi*i*n*k/N) and divides by N; Backward uses exp(+2*pi*i*n*k/N) unscaled.
namespace AForge.Math
{
    public static class FourierTransform
    {
        public enum Direction
        {
            Forward = 1,
            Backward = -1
        }

        public static void FFT(Complex[] data, Direction direction)
        {
            int n = data.Length;
            // There is no upper bound here; AForge also throws for more than 16384 points.
            if (n < 2 || (n & (n - 1)) != 0)
                throw new System.ArgumentException("The length of the data must be a power of 2.");

            // Bit-reversal permutation.
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j |= bit;
                if (i < j)
                    (data[i], data[j]) = (data[j], data[i]);
            }

            double sign = direction == Direction.Forward ? -1 : 1;
            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = sign * 2 * System.Math.PI / len;
                for (int k = 0; k < len / 2; k++)
                {
                    double wr = System.Math.Cos(angle * k), wi = System.Math.Sin(angle * k);
                    for (int i = k; i < n; i += len)
                    {
                        Complex a = data[i], b = data[i + len / 2];
                        double tr = b.Re * wr - b.Im * wi, ti = b.Re * wi + b.Im * wr;
                        data[i] = new Complex(a.Re + tr, a.Im + ti);
                        data[i + len / 2] = new Complex(a.Re - tr, a.Im - ti);
                    }
                }
            }

            if (direction == Direction.Forward)
                for (int i = 0; i < n; i++)
                    data[i] = new Complex(data[i].Re / n, data[i].Im / n);
        }
    }
}
