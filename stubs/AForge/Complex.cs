// Stand-in for AForge.NET's AForge.Math.Complex: a complex number with its magnitude.
namespace AForge.Math
{
    public struct Complex
    {
        public double Re;
        public double Im;

        public Complex(double re, double im)
        {
            Re = re;
            Im = im;
        }

        public double Magnitude => System.Math.Sqrt(Re * Re + Im * Im);
    }
}
