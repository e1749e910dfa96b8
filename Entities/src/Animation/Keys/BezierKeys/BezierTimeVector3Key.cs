/*
 * Bezier key whose value, weights and tangents are Vector3; it is union tag 5 among the time keys.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.Keys.BezierKeys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public class BezierTimeVector3Key : BezierTimeCurveKey<Vector3>
    {
        public BezierTimeVector3Key(Time time, Vector3 value, Vector3 inWeight, Vector3 inTangent, Vector3 outWeight, Vector3 outTangent) : base(time, value, inWeight, inTangent, outWeight, outTangent)
        {
        }

        /// <summary>
        /// The cast throws for anything that is not a boxed Vector3. Equality is exact per
        /// component, so 1.0f and 1.0000001f differ.
        /// </summary>
        public override bool IsValueEqual(object value)
        {
            return IsValueEqual((Vector3)value);
        }

        private bool IsValueEqual(Vector3 value)
        {
            return this.value == value;
        }
    }
}
