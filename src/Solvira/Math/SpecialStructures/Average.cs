using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solvira.Math.SpecialStructures
{
    /// <summary>
    /// Keeps at most _maxCount values (all of them when it is zero or less), dropping the oldest
    /// first; averages weight entries from the newest end of the list.
    /// </summary>
    public class Average<T>
    {
        protected List<T> _values = new List<T>();
        protected int _maxCount = 10000;

        public Average() { }

        public Average(int maxCount)
        {
            _maxCount = maxCount;
        }

        public virtual void Clear()
        {
            _values.Clear();
        }

        public virtual void AddValue(T value)
        {
            _values.Add(value);
            // Loops rather than removing once so that a smaller _maxCount still trims the list
            // down to size.
            while (_maxCount > 0 && _values.Count > _maxCount)
            {
                _values.RemoveAt(0);
            }
        }

        public delegate float ParametricCoefficient(int index, int count);

        public virtual T GetAverage(int maxCount = -1)
        {
            return GetParametricSmoothAvg((index, count) => 1.0f, maxCount);
        }

        public virtual T GetLinearSmoothAvg(int maxCount = -1)
        {
            // Using the "count - index" formula ensures that the last value added (at the end of the list) is the most significant is the result
            return GetParametricSmoothAvg((index, count) => count - index, maxCount); // Each value is multiplied by a number based on it's linear position in the list. 
        }

        public virtual T GetParametricSmoothAvg(ParametricCoefficient getCoefficent, int maxCount = -1)
        {
            // A maxCount of zero or less means no caller limit; the effective window is the
            // smallest of the caller limit, _maxCount and the stored count.
            int callerLimit = maxCount > 0 ? Mathf.Min(maxCount, _values.Count) : _values.Count;
            int instanceLimit = _maxCount > 0 ? Mathf.Min(_maxCount, _values.Count) : _values.Count;
            int realCount = Mathf.Min(callerLimit, instanceLimit);
            T sum = default;
            float sumScale = 0.0f;
            // Index 0 is the newest value, so the coefficient sees distance from the end, e.g.
            // with 3 values the linear weights are 3, 2, 1.
            for (int i = 0; i < realCount; i++)
            {
                float coef = getCoefficent(i, realCount);
                sumScale += coef;

                try
                {
                    // dynamic lets any T with float multiply and add operators be summed; a
                    // failing value is logged and skipped, but its coefficient still counts in
                    // sumScale.
                    sum += coef * (dynamic)_values[_values.Count - i - 1];
                }
                catch (Exception err)
                {
                    Debug.LogError($"{err.Message} - Trying to acess the value at {_values.Count - i - 1} from an array of length {_values.Count} - {realCount}");
                }
            }
            // With no values sumScale stays zero, so the result is default(T) divided by zero.
            return (dynamic)sum / sumScale;
        }

        [Obsolete("Use Solvira.Math.Probability.Average<T>(data) instead")]
        public static T GetAverage(List<T> data)
        {
            return Probability.Average(data);
        }
    }
}
