using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using Solvira;
using Solvira.Math;

namespace Solvira.Math
{
    /// <summary>
    /// This class defines an ellipse in a 2D Space thanks to it's center, length, width and rotation. It can compute point coordinate based on angle, area and display itself inside the editor
    /// </summary>
    [Serializable]
    public class Ellipse
    {
        /// <summary>
        /// A and B are semi-axes, half the length and width passed to the constructor.
        /// </summary>
        public float A;
        public float B;
        public Vector2 Center;
        /// <summary>
        /// Rotation is in radians, counter-clockwise from the x axis.
        /// </summary>
        public float Rotation;

        /// <summary>
        /// In order to easily define Ellipse from center, we define a simplified constructor
        /// </summary>
        /// <param name="center"></param>
        /// <param name="length"></param>
        /// <param name="width"></param>
        /// <param name="rotation"></param>
        public Ellipse(Vector2 center, float length, float width, float rotation)
        {
            // Inputs are full axis lengths, so a length of 4 gives A = 2.
            A = length / 2;
            B = width / 2;
            Center = center;
            Rotation = rotation;
        }

        #region Util

        /// <summary>
        /// Compute the point coordinates of the ellipse based on an angle
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        public Vector2 GetCoordinatesFromAngle(float angle)
        {
            // This is the parametric point (A cos t, B sin t) rotated by Rotation and moved to
            // Center; the angle is in radians.
            float x = A * Mathf.Cos(angle) * Mathf.Cos(Rotation) - B * Mathf.Sin(angle) * Mathf.Sin(Rotation) + Center.x;
            float y = A * Mathf.Cos(angle) * Mathf.Sin(Rotation) + B * Mathf.Sin(angle) * Mathf.Cos(Rotation) + Center.y;
            return new Vector2(x, y);
        }

        /// <summary>
        /// Quantify the area of the ellipse based on it size
        /// </summary>
        /// <returns></returns>
        public float GetEllipseArea()
        {
            // With A = 2 and B = 1 the area is 2π, about 6.28.
            return Mathf.PI * A * B;
        }

        /// <summary>
        /// Function to draw the ellipse in the editor
        /// </summary>
        /// <param name="points"></param>
        public void GizmosDrawEllipse(int points = 360)
        {
            // Angles step in degrees and are converted to radians per call; points must be
            // positive, or the step is infinite or negative and the loop misbehaves.
            float step = 360f / points;
            float current = 0f;
            while (current < 360)
            {
                Gizmos.DrawLine(GetCoordinatesFromAngle(current * Mathf.Deg2Rad), GetCoordinatesFromAngle((current + step) * Mathf.Deg2Rad));
                current += step;
            }
        }
        #endregion

        /// <summary>
        /// Confidence region at 90% corresponding to the 65th percentile along the normal direction
        /// </summary>
        /// <param name="data"></param>
        /// <param name="mainLine_slope"></param>
        /// <param name="mainLine_origin"></param>
        private static float GetEllipseWidth_ConfidenceRegion90(List<Vector2> data, float mainLine_slope, float mainLine_origin)
        {
            // 4.6 is the chi-square value for 90% with two degrees of freedom. A variance of 1
            // gives 2·√4.6 ≈ 4.29 as the full width. The offsets across the line are taken on its
            // normal, which stays defined for a vertical line, whose slope is infinite.
            Vector2 normal = Geometry.Rotate(Vector2.up, Mathf.Atan(mainLine_slope));
            return 2 * Mathf.Sqrt(4.6f * Probability.Variance(data.Select(x => Vector2.Dot(x, normal)).ToList()));
        }

        /// <summary>
        /// Confidence region at 90% corresponding to the 65th percentile along the main direction
        /// </summary>
        /// <param name="data"></param>
        /// <param name="mainLine_slope"></param>
        /// <param name="mainLine_origin"></param>
        /// <param name="pivot"></param>
        private static float GetEllipseLength_ConfidenceRegion90(List<Vector2> data, float mainLine_slope, float mainLine_origin, Vector2 pivot)
        {
            // The distances to the perpendicular through the pivot are the offsets along the main
            // direction, which stays defined for a zero main slope, whose perpendicular is vertical.
            Vector2 direction = Geometry.Rotate(Vector2.right, Mathf.Atan(mainLine_slope));

            return 2 * Mathf.Sqrt(4.6f * Probability.Average(data.Select(x => Mathf.Pow(Vector2.Dot(x - pivot, direction), 2)).ToList()));
        }

        /// <summary>
        /// Return an ellipse containing 90% of the data using the largest eigenvector as the orientation. Major length corresponds to the 2 * 65th percentile along the direction of the major direction (65th percentile) and minor length corresponds to the 2 * 65th percentile along the normal direction (65th percentile, refer to GetEllipseWidth_ConfidenceRegion90)
        /// </summary>
        /// <param name="data"></param>
        public static Ellipse GetConfidenceEllipse(List<Vector2> data)
        {
            //Get ellipse middle
            Vector2 ellispeCenter = Probability.Average(data);

            //Get main direction
            Geometry.GetLinearRegression(data, out var main_LineSlope, out var main_LineOrigin);
            // Tilt lies in [−π/2, π/2], so rotation points along the regression line.
            var rotation = Geometry.GetLineTilt(main_LineSlope);

            //Get perpendicular direction
            Geometry.GetLinearRegression(data.Select(x => Geometry.RotateToward(x, ellispeCenter, Mathf.PI / 2)).ToList(), out var normal_LineSlope, out var normal_LineOrigin);

            // The regression on data rotated by 90° serves as a check. If its line tilts less than
            // 30°, the original data was steep and y-on-x regression is unreliable, so the main
            // direction is rebuilt as the perpendicular through the centre.
            if (Mathf.Abs(Geometry.GetLineTilt(normal_LineSlope)) < Mathf.Deg2Rad * 30)
            {
                main_LineSlope = -1 / normal_LineSlope;
                main_LineOrigin = ellispeCenter.y - main_LineSlope * ellispeCenter.x;
                rotation = Geometry.GetLineTilt(main_LineSlope);
            }

            //Get ellipse length along major and main direction
            float ellipseLength = GetEllipseLength_ConfidenceRegion90(data, main_LineSlope, main_LineOrigin, ellispeCenter);
            float ellipseWidth = GetEllipseWidth_ConfidenceRegion90(data, main_LineSlope, main_LineOrigin);

            return new Ellipse(ellispeCenter, ellipseLength, ellipseWidth, rotation);
        }
    }
}
