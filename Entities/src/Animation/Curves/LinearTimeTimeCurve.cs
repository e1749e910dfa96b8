/*
 * Curve that maps Time to Time. It interpolates linearly between the seconds of neighboring key
 * values and wraps the result back into a Time.
 */
using Entities.Animation.Keys;
using Entities.Animation.Keys.TimeKeys;
using EntityMathematics;
using EntityTypes;
using MessagePack;
using System;

namespace Entities.Animation.Curves
{
    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public class LinearTimeTimeCurve : LinearCurves.LinearTimeCurve<TimeTimeKey, Time>
    {
        protected override TimeTimeKey CreateKey(Time time, Time value) => new TimeTimeKey(time, value);
        protected override Time KeyInterpolation(float amount, TimeTimeKey from, TimeTimeKey to)
        {
            // Blends the two values' GetSeconds results and passes the float to the Time
            // constructor; 1 and 3 at amount 0.5 give 2.
            return new Time(Mathf.Lerp(from.value.GetSeconds(), to.value.GetSeconds(), amount));
        }

        /// <summary>
        /// Starts with one key that maps time zero to (Time)1f.
        /// </summary>
        public static LinearTimeTimeCurve One()
        {
            LinearTimeTimeCurve curve = new LinearTimeTimeCurve();
            TimeTimeKey key0 = new TimeTimeKey(Time.zero, (Time)1f);
            curve.AddKey(key0);
            return curve;
        }
    }
}
