/*
 * Evaluates a legacy rotational curve by returning the value of the key whose rotation lies at the
 * smallest Angle from the query rotation, with no blending; the key hooks do nothing because no
 * derived state is kept.
 */
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using Entities.Animation.Keys.RotationalKeys;
using MessagePack;

namespace Entities.Animation.Curves.RotationalCurves.NearestPointCurve
{
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class NearestPointRotationalCurve<KeyType, ValueType> : TypedRotationalCurve<KeyType, ValueType>
        where KeyType : TypedRotationalCurveKey<ValueType>
    {
        protected override ValueType EvaluateInternal(Quaternion time)
        {
            KeyType correctKey = null;
            float distance = Single.MaxValue;
            foreach (KeyType key in keys)
            {
                float dist = time.Angle(key.time);
                // Strict less-than keeps the first key on a tie, so list order decides between
                // equidistant keys; with no keys nothing is picked and the default value is
                // returned.
                if (dist < distance)
                {
                    distance = dist;
                    correctKey = key;
                }
            }

            if (correctKey != null)
            {
                return correctKey.value;
            }

            return default(ValueType);
        }

        protected override void OnAllKeysClearedInternal()
        {
        }

        protected override void OnKeyAddedInternal(KeyType key)
        {
        }

        protected override void OnKeyRemovedInternal(KeyType key)
        {
        }
    }

    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public class NearestPointRotationalFloatCurve : NearestPointRotationalCurve<RotationalFloatKey, float>
    {
        protected override RotationalFloatKey CreateKey(Quaternion time, float value) => new RotationalFloatKey(time, value);
    }
}
