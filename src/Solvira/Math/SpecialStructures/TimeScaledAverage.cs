/*
 * Averages values weighted by how long ago they were added, keeping a timestamp list in step with
 * the base class's value list. AddValue appends to both lists and trims both from the front, so
 * the same index in _values and _times refers to one entry. GetParametricSmoothAvg walks from the
 * newest entry back, stops at the first one at least duration seconds old, and divides the
 * coefficient-weighted sum by the total of the coefficients.
 */
using System;
using System.Collections.Generic;
using Solvira.Math.SpecialStructures;

namespace Solvira.Math.SpecialStructures
{
    public class TimeScaledAverage<T> : Average<T>
    {
        protected List<DateTime> _times = new List<DateTime>();

        public TimeScaledAverage() { }
        public TimeScaledAverage(int maxCount) : base(maxCount) { }

        public override void Clear()
        {
            base.Clear();
            _times.Clear();
        }

        public override void AddValue(T value)
        {
            _values.Add(value);
            _times.Add(DateTime.Now);
            while (_maxCount > 0 && _values.Count > _maxCount)
            {
                _values.RemoveAt(0);
                _times.RemoveAt(0);
            }
        }

        public delegate float ParametricTimeCoefficient(float seconds, float totalDuration);

        public T GetAverage(float duration)
        {
            return GetParametricSmoothAvg((seconds, totalDuration) => 1.0f, duration);
        }

        public T GetLinearSmoothAvg(float duration)
        {
            // Weight falls linearly from 1 for a brand-new entry towards 0 at the window edge;
            // with duration 10, an entry 2.5 seconds old gets 1 - 0.25 = 0.75.
            return GetParametricSmoothAvg((seconds, totalDuration) => 1.0f - (seconds / totalDuration), duration);
        }

        public virtual T GetParametricSmoothAvg(ParametricTimeCoefficient getCoefficent, float duration)
        {
            if (_values.Count == 0)
            {
                return default;
            }
            if (duration == 0)
            {
                // A zero window returns the newest value as is, without any weighting.
                return _values[_values.Count - 1];
            }
            T sum = default;
            float sumScale = 0.0f;
            for (int i = _values.Count - 1; i >= 0; i--)
            {
                float seconds = (float)(DateTime.Now - _times[i]).TotalSeconds;
                // Entries are stored oldest first, so once one is too old every earlier one is
                // too, and the walk can stop here.
                if (seconds >= duration)
                {
                    break;
                }

                float coef = getCoefficent(seconds, duration);
                sumScale += coef;

                sum += coef * (dynamic)_values[i];
            }
            return (dynamic)sum / sumScale;
        }
    }
}
