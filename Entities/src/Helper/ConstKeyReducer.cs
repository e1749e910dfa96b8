/*
 * Decides whether a sampled value becomes a new key on an animation curve or only stretches an
 * existing flat run, so constant stretches stay at two keys instead of one key per sample. The
 * object-typed entry point picks the typed overload by the curve's runtime type. Each typed
 * overload compares the new value with the last one or two keys using a type-specific tolerance
 * test, then either calls AddKey or moves the last key with SetKeyTime. Each overload returns true
 * only when a key was added.
 */
using System;
using System.Runtime.CompilerServices;
using Entities.Animation.AnimXCurves;
using EntityMathematics.Extensions;
using EntityTypes;

namespace Entities.Helper
{
    public static class ConstKeyReducer
    {
        /// <summary>
        /// Tolerance for float values, for each matrix element, and for the squared length of a
        /// Vector3 difference. For vectors this means a distance under 0.01, since 0.01 squared is
        /// 0.0001.
        /// </summary>
        public const float KEY_REDUCER_THRESHOLD = 0.0001f;
        /// <summary>
        /// Tolerance for the quaternion angle returned by Angle2. It is much tighter than the other
        /// tolerance, so small rotations still produce keys.
        /// </summary>
        public const float KEY_REDUCER_Q_THRESHOLD = 0.000001f;

        /// <summary>
        /// Routes a boxed value to the overload that matches the curve's runtime type. The cast
        /// unboxes, so the boxed value must be exactly float, Vector3, Quaternion or Matrix4x4 for
        /// its curve, or an InvalidCastException is thrown. Any other curve type ends in
        /// ArgumentException.
        /// </summary>
        public static bool AddKeyWithTest(IAnimationCurve curve, object value, TimeLong testTime)
        {
            if (curve is FloatCurve curveFloat)
                return AddKeyWithTest(curveFloat, (float)value, testTime);
            if (curve is Vector3Curve curveVec3)
                return AddKeyWithTest(curveVec3, (System.Numerics.Vector3)value, testTime);
            if (curve is QuaternionCurve curveQuaternion)
                return AddKeyWithTest(curveQuaternion, (System.Numerics.Quaternion)value, testTime);
            if (curve is MatrixCurve curveMatrix)
                return AddKeyWithTest(curveMatrix, (System.Numerics.Matrix4x4)value, testTime);
            throw new ArgumentException($"a given curve type is not supported {curve.GetType()}");
        }

        public static bool AddKeyWithTest(FloatCurve curve, float value, TimeLong testTime)
        {
            bool addKey = true;
            // With two or more keys, a flat run is extended only when the new value matches the
            // last key and the last key matches the one before it. Example: keys 0 at t0 and 0 at
            // t1, new value 0 at t2: the last key moves to t2 and the curve still holds two keys
            // spanning t0 to t2. If the keys were 1 and 0 instead, the last key starts the run and
            // must keep its time, so a new key is added.
            if (curve.keyCount > 1)
            {
                float lastVal = curve.GetKeyValue(curve.keyCount - 1);
                if (CompareValues(lastVal, value))
                {
                    float beforeLastVal = curve.GetKeyValue(curve.keyCount - 2);
                    if (CompareValues(beforeLastVal, lastVal))
                    {
                        curve.SetKeyTime(curve.keyCount - 1, testTime);
                        addKey = false;
                    }
                }
            }
            else if (curve.keyCount == 1)
            {
                var firstVal = curve.GetKeyValue(0);
                addKey = !CompareValues(firstVal, value);
                if (!addKey)
                    curve.SetKeyTime(0, testTime);
            }

            if (addKey)
                curve.AddKey(testTime, value);
            return addKey;
        }

        public static bool AddKeyWithTest(Vector3Curve curve, System.Numerics.Vector3 value, TimeLong testTime)
        {
            bool addKey = true;
            if (curve.keyCount > 1)
            {
                var lastVal = curve.GetKeyValue(curve.keyCount - 1);
                if (CompareValues(lastVal, value))
                {
                    var beforeLastVal = curve.GetKeyValue(curve.keyCount - 2);
                    if (CompareValues(beforeLastVal, lastVal))
                    {
                        curve.SetKeyTime(curve.keyCount - 1, testTime);
                        addKey = false;
                    }
                }
            }
            else if (curve.keyCount == 1)
            {
                var firstVal = curve.GetKeyValue(0);
                addKey = !CompareValues(firstVal, value);
            }

            if (addKey)
                curve.AddKey(testTime, value);
            return addKey;
        }

        public static bool AddKeyWithTest(QuaternionCurve curve, System.Numerics.Quaternion value, TimeLong testTime)
        {
            bool addKey = true;
            if (curve.keyCount > 1)
            {
                var lastVal = curve.GetKeyValue(curve.keyCount - 1);
                if (CompareValues(lastVal, value))
                {
                    var beforeLastVal = curve.GetKeyValue(curve.keyCount - 2);
                    if (CompareValues(beforeLastVal, lastVal))
                    {
                        curve.SetKeyTime(curve.keyCount - 1, testTime);
                        addKey = false;
                    }
                }
            }
            else if (curve.keyCount == 1)
            {
                var firstVal = curve.GetKeyValue(0);
                addKey = !CompareValues(firstVal, value);
            }

            if (addKey)
                curve.AddKey(testTime, value);
            return addKey;
        }

        public static bool AddKeyWithTest(MatrixCurve curve, System.Numerics.Matrix4x4 value, TimeLong testTime)
        {
            bool addKey = true;
            if (curve.keyCount > 1)
            {
                var lastVal = curve.GetKeyValue(curve.keyCount - 1);
                if (CompareValues(lastVal, value))
                {
                    var beforeLastVal = curve.GetKeyValue(curve.keyCount - 2);
                    if (CompareValues(beforeLastVal, lastVal))
                    {
                        curve.SetKeyTime(curve.keyCount - 1, testTime);
                        addKey = false;
                    }
                }
            }
            else if (curve.keyCount == 1)
            {
                var firstVal = curve.GetKeyValue(0);
                addKey = !CompareValues(firstVal, value);
            }

            if (addKey)
                curve.AddKey(testTime, value);
            return addKey;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CompareValues(float f1, float f2)
        {
            // Example: 1.00005 and 1.0 differ by 0.00005, which is under 0.0001, so they count as
            // equal.
            return Math.Abs(f1 - f2) < KEY_REDUCER_THRESHOLD;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CompareValues(System.Numerics.Vector3 v1, System.Numerics.Vector3 v2)
        {
            // Comparing the squared length avoids a square root. A difference of (0.005, 0, 0)
            // gives 0.000025 and matches, while (0.02, 0, 0) gives 0.0004 and does not.
            return (v1 - v2).LengthSquared() < KEY_REDUCER_THRESHOLD;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CompareValues(System.Numerics.Quaternion q1, System.Numerics.Quaternion q2)
        {
            // Angle2 comes from EntityMathematics.Extensions. The values count as equal when its
            // result is below KEY_REDUCER_Q_THRESHOLD.
            return q1.Angle2(q2) < KEY_REDUCER_Q_THRESHOLD;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CompareValues(System.Numerics.Matrix4x4 value1, System.Numerics.Matrix4x4 value2)
        {
            // Values match when every element differs by less than the threshold.
            var d = value1 - value2;
            // All 16 elements are weighed alike, and evaluation stops at the first element outside
            // the tolerance.
            return Math.Abs(d.M11) < KEY_REDUCER_THRESHOLD && Math.Abs(d.M12) < KEY_REDUCER_THRESHOLD
                && Math.Abs(d.M13) < KEY_REDUCER_THRESHOLD && Math.Abs(d.M14) < KEY_REDUCER_THRESHOLD
                && Math.Abs(d.M21) < KEY_REDUCER_THRESHOLD && Math.Abs(d.M22) < KEY_REDUCER_THRESHOLD
                && Math.Abs(d.M23) < KEY_REDUCER_THRESHOLD && Math.Abs(d.M24) < KEY_REDUCER_THRESHOLD
                && Math.Abs(d.M31) < KEY_REDUCER_THRESHOLD && Math.Abs(d.M32) < KEY_REDUCER_THRESHOLD
                && Math.Abs(d.M33) < KEY_REDUCER_THRESHOLD && Math.Abs(d.M34) < KEY_REDUCER_THRESHOLD
                && Math.Abs(d.M41) < KEY_REDUCER_THRESHOLD && Math.Abs(d.M42) < KEY_REDUCER_THRESHOLD
                && Math.Abs(d.M43) < KEY_REDUCER_THRESHOLD && Math.Abs(d.M44) < KEY_REDUCER_THRESHOLD;
        }
    }
}
