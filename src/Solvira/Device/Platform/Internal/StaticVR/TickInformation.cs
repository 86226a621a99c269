/*
 * Holds one sample of a plate's four corner loads with its device tick and the time it is placed
 * at. Frames of 17 hex strings decode into a sample, using the previous frame's tick and arrival
 * time to set its time. The arithmetic operators let the plate subtract baselines, and Lerp and
 * DateLerp let the smoothing blend two samples in time. Only the four loads take part in JSON or
 * Unity serialisation; ticks and realTime are excluded.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using System.Linq;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    [Serializable]
    public class TickInformation
    {
        [JsonIgnore]
        [NonSerialized]
        public int ticks;
        [JsonIgnore]
        [NonSerialized]
        public DateTime realTime;
        public float frontLeft;
        public float frontRight;
        public float rearLeft;
        public float rearRight;

        /// <summary>
        /// Factor from a count of device ticks to milliseconds, used when timing frames.
        /// </summary>
        public static float TickToMillisecond { get { return 0.010660413f; } }

        public TickInformation()
        {
            realTime = DateTime.Now;
            ticks = 0;
            frontLeft = 0;
            frontRight = 0;
            rearLeft = 0;
            rearRight = 0;
        }
        
        /// <summary>
        /// realTime is left at the default date, so GetAge treats such a sample as very old.
        /// </summary>
        public TickInformation(float frontLeft, float frontRight, float rearLeft, float rearRight)
        {
            realTime = new DateTime();
            ticks = 0;
            this.frontLeft = frontLeft;
            this.frontRight = frontRight;
            this.rearLeft = rearLeft;
            this.rearRight = rearRight;
        }

        public TickInformation(DateTime realTime, int ticks, float frontLeft, float frontRight, float rearLeft, float rearRight)
        {
            this.realTime = realTime;
            this.ticks= ticks;
            this.frontLeft = frontLeft;
            this.frontRight = frontRight;
            this.rearLeft = rearLeft;
            this.rearRight = rearRight;
        }

        public TickInformation(TickInformation other)
        {
            this.realTime = other.realTime;
            this.ticks = other.ticks;
            this.frontLeft = other.frontLeft;
            this.frontRight = other.frontRight;
            this.rearLeft = other.rearLeft;
            this.rearRight = other.rearRight;
        }

        /// <summary>
        /// Frame layout, read as big-endian hex: entries 3-4 hold the tick, 5-7 rear left, 8-10
        /// rear right, 11-13 front right and 14-16 front left. Loads are divided by 10000, so 00 27
        /// 10 (10000) gives 1.0. This overload times the sample at the moment of decoding.
        /// </summary>
        public TickInformation(List<string> hexList)
        {
            ticks = GetValueFromInformation(hexList, 3, 2);
            realTime = DateTime.Now;
            frontLeft = GetValueFromInformation(hexList, 14, 3) / 10000f;
            frontRight = GetValueFromInformation(hexList, 11, 3) / 10000f;
            rearLeft = GetValueFromInformation(hexList, 5, 3) / 10000f;
            rearRight = GetValueFromInformation(hexList, 8, 3) / 10000f;
        }

        public TickInformation(List<string> hexList, ref int previousTick, ref DateTime previousDate)
        {
            ticks = GetValueFromInformation(hexList, 3, 2);
            // -1 marks no previous frame: this frame's own tick and the current time then stand
            // for it, so the frame is timed now.
            if (previousTick == -1)
            {
                previousTick = ticks;
                previousDate = DateTime.Now;
            }
            // Elapsed ticks wrap modulo 18761: a previous tick of 18760 and a current tick of 5
            // give (18761 + 5 - 18760) % 18761 = 6 ticks.
            realTime = previousDate.AddMilliseconds((((18761 + ticks) - previousTick) % 18761) * TickToMillisecond);
            frontLeft = GetValueFromInformation(hexList, 14, 3) / 10000f;
            frontRight = GetValueFromInformation(hexList, 11, 3) / 10000f;
            rearLeft = GetValueFromInformation(hexList, 5, 3) / 10000f;
            rearRight = GetValueFromInformation(hexList, 8, 3) / 10000f;
            previousTick = ticks;
            // The next frame is timed from this frame's arrival, not from the realTime computed
            // above.
            previousDate = DateTime.Now;
        }

        /// <summary>
        /// Joins count entries into one hex string and parses it; a short list or a non-hex entry
        /// throws, which the caller logs.
        /// </summary>
        private int GetValueFromInformation(List<string> information, int startIndex, int count)
        {
            return int.Parse(string.Join("", information.GetRange(startIndex, count)), NumberStyles.HexNumber);
        }

        public TimeSpan GetAge()
        {
            return DateTime.Now - realTime;
        }

        internal DateTime GetDate()
        {
            return realTime;
        }

        /// <summary>
        /// Adds each corner whose bit is set in flag, so a combined flag sums several corners and a
        /// zero flag gives 0.
        /// </summary>
        public float GetWeight(PlatformWeightFlag flag)
        {
            float weight = 0;
            if (CheckFlag(flag, PlatformWeightFlag.FrontLeft))
                weight += frontLeft;
            if (CheckFlag(flag, PlatformWeightFlag.FrontRight))
                weight += frontRight;
            if (CheckFlag(flag, PlatformWeightFlag.RearLeft))
                weight += rearLeft;
            if (CheckFlag(flag, PlatformWeightFlag.RearRight))
                weight += rearRight;
            return weight;
        }
        
        private bool CheckFlag(PlatformWeightFlag flag, PlatformWeightFlag needed)
        {
            return (flag & needed) != 0;
        }

        /// <summary>
        /// A null operand counts as nothing. The result keeps the left operand's realTime and
        /// ticks, so a sample minus a baseline keeps the sample's timing.
        /// </summary>
        public static TickInformation operator +(TickInformation t, TickInformation u)
        {
            if (t == null && u == null)
                return new TickInformation();
            else if (t == null)
                return u;
            else if (u == null)
                return t;

            return new TickInformation(t.realTime, t.ticks, t.frontLeft + u.frontLeft, t.frontRight + u.frontRight, t.rearLeft + u.rearLeft, t.rearRight + u.rearRight);
        }
        /// <summary>
        /// With u null, u * -1 is an empty sample, so t - null gives t's loads.
        /// </summary>
        public static TickInformation operator -(TickInformation t, TickInformation u)
        {
            return t + u * -1;
        }
        public static TickInformation operator *(TickInformation t, float n)
        {
            if (t == null)
                return new TickInformation();

            return new TickInformation(t.realTime, t.ticks, t.frontLeft * n, t.frontRight * n, t.rearLeft * n, t.rearRight * n);
        }
        public static TickInformation operator /(TickInformation t, float n)
        {
            return t * (1f / n);
        }
        public static TickInformation operator *(float n, TickInformation t)
        {
            return new TickInformation(t.realTime, t.ticks, t.frontLeft * n, t.frontRight * n, t.rearLeft * n, t.rearRight * n);
        }

        public float GetTotalWeight()
        {
            return frontLeft + frontRight + rearLeft + rearRight;
        }

        public override string ToString()
        {
            return "TickInformation{" + ticks + "; " + frontLeft + "; " + frontRight + "; " + rearLeft + "; " + rearRight + "}";
        }

        /// <summary>
        /// The result is built with the four-load constructor, so it carries a tick of 0 and the
        /// default date.
        /// </summary>
        internal static TickInformation Lerp(TickInformation tickInformation1, TickInformation tickInformation2, float delta)
        {
            return new TickInformation(Mathf.Lerp(tickInformation1.frontLeft, tickInformation2.frontLeft, delta),
                                       Mathf.Lerp(tickInformation1.frontRight, tickInformation2.frontRight, delta),
                                       Mathf.Lerp(tickInformation1.rearLeft, tickInformation2.rearLeft, delta),
                                       Mathf.Lerp(tickInformation1.rearRight, tickInformation2.rearRight, delta));
        }

        /// <summary>
        /// Example: samples at 0 and 20 ms with a target of 5 ms give a delta of 0.25. When both
        /// samples share a date, InverseLerp returns 0 and the first sample's loads come back.
        /// </summary>
        internal static TickInformation DateLerp(TickInformation tickInformation1, TickInformation tickInformation2, DateTime dateWithLatency)
        {
            DateTime date1 = tickInformation1.GetDate();
            DateTime date2 = tickInformation2.GetDate();
            // InverseLerp clamps delta to 0..1, so a time outside the two samples gives the nearer
            // sample's values. Ticks count from date1, as a float of the ticks since year 1 steps
            // by more than an hour.
            float delta = Mathf.InverseLerp(0, (date2 - date1).Ticks, (dateWithLatency - date1).Ticks);
            return TickInformation.Lerp(tickInformation1, tickInformation2, delta);
        }
    }
}
