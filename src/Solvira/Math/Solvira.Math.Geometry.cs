/*
 * Static helpers for 2D line fitting and geometry: GetLinearRegression fits y = slope·x + origin
 * by least squares from sums in Probability.Somme, GetLineTilt turns that slope into an angle,
 * Rotate and RotateToward spin points counterclockwise, and the projection methods drop 3D points
 * onto a line or clamped segment.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;
using Solvira;
using static UnityEngine.UI.GridLayoutGroup;

namespace Solvira.Math
{
    public static class Geometry
    {
        /// <summary>
        /// https://www.mathsisfun.com/data/least-squares-regression.html
        /// </summary>
        /// <param name="data"></param>
        /// <param name="slope"></param>
        /// <param name="origin"></param>
        public static void GetLinearRegression(List<Vector2> data, out float slope, out float origin)
        {
            // Null or empty input yields a flat line through the origin instead of dividing by a
            // zero count.
            if (data == null || data.Count == 0)
            {
                slope = 0;
                origin = 0;
                return;
            }

            var data_xy = Probability.Somme(data.Select(x => x.x * x.y).ToList());
            var data_x = Probability.Somme(data.Select(x => x.x).ToList());
            var data_x2 = Probability.Somme(data.Select(x => x.x * x.x).ToList());
            var data_y = Probability.Somme(data.Select(x => x.y).ToList());

            // When every x is equal the denominator is zero, so slope comes out non-finite from
            // float division.
            slope = (data.Count * data_xy - data_x * data_y) / (data.Count * data_x2 - Mathf.Pow(data_x, 2));
            origin = (data_y - slope * data_x) / data.Count;
        }
        public static float GetLineTilt(float linearSlope)
        {
            if (float.IsPositiveInfinity(linearSlope)) return Mathf.PI / 2;
            else if (float.IsNegativeInfinity(linearSlope)) return -Mathf.PI / 2; 
            
            // Angle of (1, slope) from the x axis, in (−90°, 90°), in radians; slope 1 gives
            // −SignedAngle((1,1),(1,0)) = 45°, so π/4.
            return -Vector2.SignedAngle(new Vector2(1, linearSlope), Vector2.right) * Mathf.Deg2Rad;
        }
        
        public static float DistanceToLine(Vector2 point, float slope, float origin)
        {
            // The line is rewritten as slope·x − y + origin = 0; slope 0, origin 2 and point (0,5)
            // give |−5 + 2| / 1 = 3.
            var a = slope;
            var b = -1;
            var c = origin;
            return Mathf.Abs(a * point.x + b * point.y + c) / Mathf.Sqrt(a * a + b * b);
        }

        public static Vector2 Rotate(Vector2 v, float rad)
        {
            float s = Mathf.Sin(rad);
            float c = Mathf.Cos(rad);

            // Rotating (1,0) by π/2 gives about (0,1); Vector2 is a struct, so the caller's vector
            // is unchanged.
            float xnew = c * v.x - s * v.y;
            float ynew = s * v.x + c * v.y;

            v.x = xnew;
            v.y = ynew;

            return v;
        }
        public static Vector2 RotateToward(Vector2 x, Vector2 ellispeCenter, float rad)
        {
            return Rotate(x - ellispeCenter, rad) + ellispeCenter;
        }

        public static Vector3 ProjectPointOnLine(Vector3 point, Vector3 origin, Vector3 direction) {
            return origin + Vector3.Dot(point - origin, direction.normalized) * direction.normalized;
        }

        public static Vector3 ProjectPointOnSegment(Vector3 point, Vector3 A, Vector3 B) {
            Vector3 projection = ProjectPointOnLine(point, A, (B - A).normalized);

            // Clamps projections lying before A; with A=(0,0,0), B=(2,0,0), point (3,1,0) projects
            // to (3,0,0), which the next test clamps to B.
            if (Vector3.Dot(projection - A, B - A) < 0) {
                return A;
            }

            if (Vector3.Dot(projection - B, A - B) < 0) {
                return B;
            }

            return projection;
        }
    }
}
