/*
 * Builds animation curves: it maps a value type to a concrete curve class, and makes a resampled
 * copy of a curve by evaluating the source at evenly spaced times. CreateReSampledCopy relies on
 * CreateDefaultCurveForType to choose the destination class from the source's value type. It then
 * fills that curve inside a BeginChanges/EndChanges bracket.
 */
using System;
using System.Numerics;
using EntityTypes;

namespace Entities.Animation.AnimXCurves
{
    public static class FCurveFactory
    {
        /// <param name="allocateOnlyCapacity">If true, no element is added - only capacity is allocated</param>
        public static IAnimationCurve CreateDefaultCurveForType(Type type, CurveKeyType keyType, int numberOfKeys,
            TimeLong offsetStartTime, float samplingRate, bool allocateOnlyCapacity, int resizeAlignment)
        {
            // The check is exact type equality, and bool, float, Time and int all get a
            // FloatCurve. Any type not listed here, including derived or nullable forms, falls
            // through to the exception below.
            if (type == typeof(bool) ||
                type == typeof(float) ||
                type == typeof(Time) ||
                type == typeof(int))
            {
                return new FloatCurve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }

            else if (type == typeof(Vector3))
            {
                return new Vector3Curve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }

            else if (type == typeof(Quaternion))
            {
                return new QuaternionCurve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }

            else if(type == typeof(Matrix4x4))
            {
                return new MatrixCurve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }

            throw new ArgumentOutOfRangeException("Unable to create default curve for type '" + type.FullName + "'");
        }

        /// <summary>
        /// The source itself is returned, not a copy, when key type and rate already match within
        /// 0.0001 or the source has zero duration. A caller must not assume the result is a
        /// separate object it can change without touching src.
        /// </summary>
        public static IAnimationCurve CreateReSampledCopy(IAnimationCurve src, CurveKeyType keyType, float samplingRate)
        {
            // No change needed?
            if (src.keyType == keyType && Math.Abs(src.samplingRate - samplingRate) < 0.0001)
                return src;

            TimeLong totalTime = src.duration;
            TimeLong startTime = src.startTime;
            if (totalTime.IsZero())
                return src;

            // Rounds up and includes the end key. Example: 1.5 s at 30 Hz gives 46 keys; 1.01 s at 30 Hz gives 32.
            int numKeys = (int) Math.Ceiling(totalTime.GetSecondsDouble() * samplingRate) + 1;
            // The curve is created with capacity only (allocateOnlyCapacity true, alignment 1), so
            // it starts with no keys and the loop's AddKey calls fill it in time order.
            IAnimationCurve dst = CreateDefaultCurveForType(src.GetValueType(), keyType, numKeys, startTime, samplingRate,
                true, 1);
            // Every AddKey on dst happens between BeginChanges and EndChanges; any new writes to
            // dst belong inside this bracket as well.
            dst.BeginChanges();

            for (int i = 0; i < numKeys; i++)
            {
                // Key i sits at start + i / rate, so the last key lies at or after the end of the
                // source.
                var time = startTime + new TimeLong(i, samplingRate);
                // Evaluate returns object, so each value is boxed. AddKey accepts it because dst
                // was built from src.GetValueType(). For example, with a start of 2 s at 30 Hz,
                // key 3 is sampled at 2.1 s.
                object value = src.Evaluate(time);
                dst.AddKey(time, value);
            }

            dst.EndChanges();
            return dst;
        }
    }
}
