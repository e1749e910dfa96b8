/*
 * Float curve over Time that blends linearly between neighboring keys with Mathf.Lerp. It also
 * offers a factory for a single constant key and a bulk loader that builds keys from parallel
 * arrays.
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
    public class LinearTimeFloatCurve : LinearCurves.LinearTimeCurve<TimeFloatKey, float>
    {
        protected override TimeFloatKey CreateKey(Time time, float value) => new TimeFloatKey(time, value);
        protected override float KeyInterpolation(float amount, TimeFloatKey from, TimeFloatKey to)
        {
            // amount is the blend between the two keys; values 2 and 6 at amount 0.25 give 3.
            return Mathf.Lerp(from.value, to.value, amount);
        }

        /// <summary>
        /// The curve starts with one key that has value 1 at time zero.
        /// </summary>
        public static LinearTimeFloatCurve One()
        {
            LinearTimeFloatCurve curve = new LinearTimeFloatCurve();
            TimeFloatKey key0 = new TimeFloatKey(Time.zero, 1);
            curve.AddKey(key0);
            return curve;
        }

        /// <summary>
        /// Reads the first length entries of both arrays, so each array must hold at least length
        /// items. Each time is multiplied by timeScale and cast to Time, and each value is
        /// multiplied by valueScale. For example, times[i] 30, timeScale 0.5, values[i] 4 and
        /// valueScale 2 give a key at (Time)15f with value 8.
        /// </summary>
        public void AddKeys(int length, float timeScale, ref long[] times, float valueScale, ref float[] values)
        {
            for (int i = 0; i < length; i++)
            {
                TimeFloatKey key = CreateKey((Time)(times[i] * timeScale), valueScale * values[i]);
                AddKey(key);
            }
        }
    }
}
