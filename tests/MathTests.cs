/*
 * Tests Solvira.Math's geometry and statistics helpers. These cover confidence ellipses fitted to
 * 2D points, linear regression and line tilt, distances, rotations and projections, averages and
 * population deviation, and the rolling Average and TimeScaledAverage buffers. Points turns a flat
 * x,y array into vectors. Near compares with an absolute tolerance and treats NaN as matching only
 * NaN. Inside checks a point against an ellipse in that ellipse's own frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Solvira.Math;
using Solvira.Math.SpecialStructures;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MathTests
    {
        /// <summary>
        /// Multiply degrees by this to get radians.
        /// </summary>
        const float Deg = MathF.PI / 180;

        /// <summary>
        /// Reads consecutive x,y pairs. The integer division drops a trailing odd element.
        /// </summary>
        static List<Vector2> Points(float[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new Vector2(xy[2 * i], xy[2 * i + 1])).ToList();

        static void Near(double expected, double actual, double tolerance = 1e-4) =>
            Assert.True(double.IsNaN(expected) ? double.IsNaN(actual) : Math.Abs(expected - actual) <= tolerance, $"{expected} expected, {actual} found");

        static bool Inside(Ellipse e, Vector2 p)
        {
            // Rotating the offset by minus the ellipse's rotation aligns A with x and B with y, so
            // the standard ellipse inequality applies.
            Vector2 d = Geometry.Rotate(p - e.Center, -e.Rotation);
            return d.x * d.x / (e.A * e.A) + d.y * d.y / (e.B * e.B) <= 1;
        }

        /// <summary>
        /// Gaussian sway, σ 10 along 30° and 1 across: the 90% ellipse has the area π·χ²(90%, 2)·√det(Σ)
        /// with Σ the sample's covariance, and holds 90% of the points.
        /// </summary>
        [Fact]
        public void ConfidenceEllipseOfKnownCovariance()
        {
            // A fixed seed makes the 4000 points, and so every tolerance below, reproducible.
            var random = new System.Random(7);
            var data = new List<Vector2>();
            for (int i = 0; i < 4000; i++)
            {
                // Box–Muller sampling: r is a Rayleigh radius and t a uniform angle. Using 1 -
                // NextDouble keeps the logarithm's argument in (0,1], so the log never sees 0.
                double r = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())), t = 2 * Math.PI * random.NextDouble();
                data.Add(new Vector2(3, -2) + Geometry.Rotate(new Vector2((float)(10 * r * Math.Cos(t)), (float)(r * Math.Sin(t))), 30 * Deg));
            }
            double mx = data.Average(p => p.x), my = data.Average(p => p.y);
            // Population moments, divided by n.
            double sxx = data.Average(p => (p.x - mx) * (p.x - mx)), syy = data.Average(p => (p.y - my) * (p.y - my)), sxy = data.Average(p => (p.x - mx) * (p.y - my));

            Ellipse e = Ellipse.GetConfidenceEllipse(data);

            Near(mx, e.Center.x, 0.01);
            Near(my, e.Center.y, 0.01);
            Near(30 * Deg, e.Rotation, 0.01);
            // The tolerance is 1% of the expected area, about π·4.6·10 ≈ 144.5, since √det(Σ) is
            // about 10·1.
            Near(Math.PI * 4.6 * Math.Sqrt(sxx * syy - sxy * sxy), e.GetEllipseArea(), 144 * 0.01);
            // 4.6 is close to the 90% chi-square value for two degrees of freedom, so about 90% of
            // the points should fall inside.
            Assert.InRange(data.Count(p => Inside(e, p)) / (float)data.Count, 0.88f, 0.92f);
        }

        /// <summary>
        /// The main line is the regression line, or, when the regression of the data turned by 90° is
        /// flatter than 30°, the perpendicular to that one; the squared semi-axes are 4.6 times the
        /// variances of the offsets across each axis.
        /// </summary>
        [Theory]
        [InlineData(new float[] { -1, 0, 3, 4, 1, 3, 1, 1 }, 1f, 4.25f, 0.25f)]
        [InlineData(new float[] { 1, -1, 3, 5, 3, 2, 1, 2 }, 3f, 5.05f, 0.45f)]
        public void ConfidenceEllipseAxes(float[] xy, float slope, float alongVariance, float acrossVariance)
        {
            // Row two: offsets from the mean (2,2) are (-1,-3), (1,3), (1,0) and (-1,0).
            // Regressing x on y gives slope 1/3, about 18°, which is flatter than 30°, so the main
            // line has slope 3. Projections onto (1,3)/√10 square to 10, 10, 0.1 and 0.1, with
            // mean 5.05. Projections onto (-3,1)/√10 give a mean of 0.45.
            Ellipse e = Ellipse.GetConfidenceEllipse(Points(xy));
            Near(MathF.Atan(slope), e.Rotation);
            Near(MathF.Sqrt(4.6f * alongVariance), e.A);
            Near(MathF.Sqrt(4.6f * acrossVariance), e.B);
            Near(MathF.PI * 4.6f * MathF.Sqrt(alongVariance * acrossVariance), e.GetEllipseArea());
        }

        /// <summary>A regression slope of zero: points on a horizontal line, or the corners of a square, whose turned copy is flat too.</summary>
        [Theory]
        [InlineData(new float[] { -3, 2, -1, 2, 1, 2, 3, 2 }, 5f, 0f)]
        [InlineData(new float[] { 1, 1, 1, -1, -1, 1, -1, -1 }, 1f, 1f)]
        public void ConfidenceEllipseOfAxisAlignedPoints(float[] xy, float majorVariance, float minorVariance)
        {
            // Which of A and B is the larger is not fixed here, so the test compares the maximum
            // and minimum. The horizontal row has x variance (9+1+1+9)/4 = 5 and zero spread
            // across.
            Ellipse e = Ellipse.GetConfidenceEllipse(Points(xy));
            Near(MathF.Sqrt(4.6f * majorVariance), MathF.Max(e.A, e.B));
            Near(MathF.Sqrt(4.6f * minorVariance), MathF.Min(e.A, e.B));
        }

        [Theory]
        [InlineData(0f, 1f, 4f)]
        [InlineData(90f, 0f, 2f)]
        [InlineData(180f, 1f, 0f)]
        public void EllipsePointsTurnWithItsRotation(float angle, float x, float y)
        {
            // The asserted points and area match semi-axes of 2 and 1 turned by 90°. Angle 0 lands
            // 2 above the centre, 90° lands 1 to its left, and 180° lands 2 below.
            var e = new Ellipse(new Vector2(1, 2), 4, 2, MathF.PI / 2);
            Vector2 p = e.GetCoordinatesFromAngle(angle * Deg);
            Near(x, p.x);
            Near(y, p.y);
            Near(2 * MathF.PI, e.GetEllipseArea());
        }

        [Theory]
        [InlineData(1f, 45f)]
        [InlineData(-1f, -45f)]
        [InlineData(0f, 0f)]
        [InlineData(float.PositiveInfinity, 90f)]
        public void LineTilt(float slope, float degrees) => Near(degrees * Deg, Geometry.GetLineTilt(slope));

        [Theory]
        [InlineData(new float[] { 0, 1, 1, 3, 2, 5 }, 2f, 1f)]
        [InlineData(new float[] { -1, 1, 0, 0, 1, 1 }, 0f, 2 / 3f)]
        [InlineData(new float[0], 0f, 0f)]
        public void LinearRegression(float[] xy, float slope, float origin)
        {
            // Row one: (0,1), (1,3) and (2,5) lie on y = 2x + 1. An empty list gives slope and
            // origin 0.
            Geometry.GetLinearRegression(Points(xy), out float s, out float o);
            Near(slope, s);
            Near(origin, o);
        }

        [Fact]
        public void DistancesRotationsAndProjections()
        {
            // The arguments are a point, a slope and an origin: (0,0) lies |2|/√2 from y = x + 2.
            Near(MathF.Sqrt(2), Geometry.DistanceToLine(Vector2.zero, 1, 2));
            Near(4f, Geometry.DistanceToLine(new Vector2(3, -4), 0, 0));
            // Turning (2,1) by 90° about (1,1) gives (1,2). Rounding absorbs the float residue of
            // sin and cos at π/2.
            Vector2 r = Geometry.RotateToward(new Vector2(2, 1), new Vector2(1, 1), MathF.PI / 2);
            Assert.Equal((1f, 2f), (MathF.Round(r.x, 5), MathF.Round(r.y, 5)));
            Vector3 a = Vector3.zero, b = new Vector3(2, 0, 0);
            Assert.Equal(new Vector3(1, 0, 0), Geometry.ProjectPointOnSegment(new Vector3(1, 5, 0), a, b));
            // A projection past either end clamps to that end.
            Assert.Equal(a, Geometry.ProjectPointOnSegment(new Vector3(-3, 1, 0), a, b));
            Assert.Equal(b, Geometry.ProjectPointOnSegment(new Vector3(5, 1, 0), a, b));
            Assert.Equal(new Vector3(0, 0, 3), Geometry.ProjectPointOnLine(new Vector3(1, 2, 3), a, new Vector3(0, 0, 5)));
        }

        [Theory]
        [InlineData(new float[] { 1, 3 }, 2f, 1f)]
        [InlineData(new float[] { 2, 4, 4, 4, 5, 5, 7, 9 }, 5f, 2f)]
        [InlineData(new float[0], float.NaN, 0f)]
        public void AverageAndPopulationDeviation(float[] data, float mean, float deviation)
        {
            Near(mean, Probability.Average(data.ToList()));
            // Row two has squared deviations summing to 32 over 8 values, so the variance is 4 and
            // the deviation 2, dividing by n. An empty list gives a NaN mean and a deviation of 0.
            Near(deviation, Probability.StandardDeviation(data.ToList()));
            Assert.Equal(new Vector2(data.Sum(), 0), Probability.Somme(data.Select(v => new Vector2(v, 0)).ToList()));
        }

        /// <summary>Values 1, 2, 3, 4 added in that order; the newest counts first.</summary>
        [Theory]
        [InlineData(10, -1, false, 2.5f)]
        [InlineData(10, 2, false, 3.5f)]
        [InlineData(3, -1, false, 3f)]
        [InlineData(-1, -1, false, 2.5f)]
        [InlineData(10, -1, true, 3f)]
        [InlineData(10, 2, true, 11 / 3f)]
        public void AverageOverTheNewestValues(int keep, int window, bool linear, float expected)
        {
            // keep caps how many values stay, and -1 keeps all of them. With keep 3, only 2, 3 and
            // 4 remain, averaging 3. A window of 2 uses the newest two, 4 and 3.
            var average = new Average<float>(keep);
            foreach (float v in new[] { 1f, 2, 3, 4 }) average.AddValue(v);
            // Linear weights fall from the newest value: all four give (4·4+3·3+2·2+1·1)/10 = 3,
            // and a window of 2 gives (2·4+1·3)/3 = 11/3.
            Near(expected, linear ? average.GetLinearSmoothAvg(window) : average.GetAverage(window));
            // Weighting only index 0 returns the newest value, 4.
            Near(4f, average.GetParametricSmoothAvg((index, count) => index == 0 ? 1 : 0));
            average.Clear();
            // An empty buffer averages to NaN.
            Assert.Equal(float.NaN, average.GetAverage());
        }

        [Fact]
        public void TimeScaledAverageKeepsTheValuesOfItsWindow()
        {
            // The argument caps the number of values kept. Windows are in seconds back from now,
            // and an empty buffer averages to 0.
            var average = new TimeScaledAverage<float>(3);
            Assert.Equal(0f, average.GetAverage(1f));
            average.AddValue(100);
            Thread.Sleep(300);
            average.AddValue(2);
            average.AddValue(4);
            // The 300 ms sleep leaves 100 outside a 0.2 second window, so only 2 and 4 count. A
            // zero window still keeps the newest value.
            Near(3f, average.GetAverage(0.2f));
            Assert.Equal(4f, average.GetAverage(0f));
            // The linear weights depend on elapsed time, hence the looser tolerance.
            Near(3f, average.GetLinearSmoothAvg(0.2f), 0.05);
            Near(106 / 3f, average.GetAverage(10f));
            average.AddValue(6);
            // A fourth value pushes out 100, so the average becomes (2+4+6)/3.
            Near(4f, average.GetAverage(10f));
            average.Clear();
            Assert.Equal(0f, average.GetAverage(10f));
            var unlimited = new TimeScaledAverage<float>(-1);
            unlimited.AddValue(5);
            Assert.Equal(5f, unlimited.GetAverage(0f));
        }
    }
}
