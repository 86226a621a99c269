/*
 * Generic sum and mean through dynamic, so T needs a runtime + operator and, for Average, division
 * by an int; plus population variance and co-deviation of 2D points.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solvira.Math
{
    public static class Probability
    {
        public static T Somme<T>(List<T> data)
        {
            // An empty list returns default(T), zero for numbers and vectors.
            dynamic sum = default(T);
            foreach(var _data in data)
            {
                sum += _data;
            }
            return sum;
        }
        public static T Average<T>(List<T> data)
        {
            dynamic sum = default(T);
            foreach (var _data in data)
            {
                sum += _data;
            }
            return sum / data.Count;
        }
        public static float Variance(List<float> data)
        {
            if (data == null || data.Count == 0) return 0;

            float mean = Average(data);

            float sum = 0;
            foreach (var d in data)
                sum += Mathf.Pow(d - mean, 2);

            // Divides by n, not n − 1: [1, 3] has mean 2, squared deviations summing to 2,
            // variance 1.
            return sum / data.Count;
        }

        public static float StandardDeviation(List<float> data)
        {
            return Mathf.Sqrt(Variance(data));
        }

        public static float Covariance(List<Vector2> data)
        {
            //xy
            Vector2 average = Average(data);
            float sum = 0;
            foreach(var d in data)
            {
                sum += (d.x - average.x) * (d.y - average.y);
            }
            // (0,0) and (2,2) average to (1,1) and give 1 + 1 = 2, returned undivided by the
            // count.
            return sum;
        }
    }
}
