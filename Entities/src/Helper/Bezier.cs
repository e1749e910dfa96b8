/*
 * Evaluates cubic Bézier curves in Bernstein form for floats and vectors, and finds by bisection
 * the t at which a unit-length curve from 0 to 1 reaches a given position.
 */
using EntityMathematics;
using System.Numerics;

namespace Entities.Helper {
    public static class Bezier {
        public static float GetPoint(float A, float B, float C, float D, float t) {
            float oneMinusT = 1f - t;

            float oneMinusTsquared = oneMinusT * oneMinusT;
            float tSquared = t * t;

            return A * oneMinusT * oneMinusTsquared + B * 3f * t * oneMinusTsquared + C * 3f * tSquared * oneMinusT + D * t * tSquared;
        }

        public static Vector3 GetPoint(Vector3 A, Vector3 B, Vector3 C, Vector3 D, float t) {
            float oneMinusT = 1f - t;

            float oneMinusTsquared = oneMinusT * oneMinusT;
            float tSquared = t * t;

            return A * oneMinusT * oneMinusTsquared + B * 3f * t * oneMinusTsquared + C * 3f * tSquared * oneMinusT + D * t * tSquared;
        }

        /// <summary>
        /// A one-dimensional cubic with control values 0, b, c and 1. With b = 1/3 and c = 2/3 it
        /// reduces to t itself, for example 0.375·1 + 0.125 = 0.5 at t = 0.5.
        /// </summary>
        public static float GetPositionForUnitLengthBezier(float b, float c, float t) {
            float oneMinusT = 1f - t;
            float oneMinusTsquared = oneMinusT * oneMinusT;
            float tSquared = t * t;
            return 3f * (
                b * t * oneMinusTsquared +
                c * tSquared * oneMinusT) + 1f * (t * tSquared);
        }
        /// <summary>
        /// endWeight is mirrored to 1 − endWeight before use, so both weights measure distance from
        /// their own end. Bisection keeps the bracket [minT, maxT] and stops within 0.00001 of the
        /// target. It assumes the position rises with t.
        /// </summary>
        public static float GetBezierTforLinearPosition(float positionTarget, float startWeight, float endWeight) {
            float minT = 0f;
            float maxT = 1f;
            float testT = 0.5f;

            float minEndWeight = 1f - endWeight;

            float position = GetPositionForUnitLengthBezier(startWeight, minEndWeight, testT);
            while (Mathf.Abs(positionTarget - position) > 0.00001f) {
                if (positionTarget > position) minT = testT;
                else maxT = testT;

                testT = (maxT + minT) / 2f;
                position = GetPositionForUnitLengthBezier(startWeight, minEndWeight, testT);
            }

            return testT;
        }
    }
}
