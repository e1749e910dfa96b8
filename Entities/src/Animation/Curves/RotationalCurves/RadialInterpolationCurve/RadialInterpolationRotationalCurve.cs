/*
 * Evaluates a legacy rotational curve by blending the values of every key whose rotation is within
 * 120 of the query under Angle, each weighted linearly by closeness. Weights are normalized and
 * applied through a chain of lerps from heaviest to lightest, which for a linear lerp equals a
 * weighted average. The three concrete curves supply the lerp, default value and distance for
 * float, Quaternion and Vector3 values.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityMathematics.Extensions;
using EntityTypes;
using Entities.Animation.Keys.RotationalKeys;
using EntityMathematics;
using MessagePack;

namespace Entities.Animation.Curves.RotationalCurves.RadialInterpolationCurve
{
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class RadialInterpolationRotationalCurve<KeyType, ValueType> : TypedRotationalCurve<KeyType, ValueType>
        where KeyType : TypedRotationalCurveKey<ValueType>
    {
        internal abstract ValueType LerpValueType(ValueType value1, ValueType value2, float amount);
        internal abstract ValueType DefaultValueTypeValue();
        internal abstract float ValueDistance(ValueType value1, ValueType value2);

        /// <summary>
        /// Pairs every key with its Angle from the query and sorts farthest first, since the
        /// comparison subtracts x's distance from y's.
        /// </summary>
        public List<KeyValuePair<float, KeyType>> GetSortedKeyList(Quaternion time)
        {
            List<KeyValuePair<float, KeyType>> updatedKeys = new List<KeyValuePair<float, KeyType>>();
            float dist;
            foreach (KeyType key in keys)
            {
                dist = time.Angle(key.time);
                updatedKeys.Add(new KeyValuePair<float, KeyType>(dist, key));
            }
            updatedKeys.Sort((x, y) => Math.Sign(y.Key - x.Key));
            return updatedKeys;
        }
        
        protected override ValueType EvaluateInternal(Quaternion time)
        {
            // No keys give the default; a single key is returned whatever its distance, even
            // beyond the 120 cutoff.
            if (keys.Count == 0) return DefaultValueTypeValue();

            if (keys.Count == 1) return keys[0].value;

            ValueType currentValue = DefaultValueTypeValue();

            float maxDistance = 120.0f;
            float maxDistanceInv = (1.0f / maxDistance);

            float totalWeight = 0.0f;
            List<KeyValuePair<float, ValueType>> pickedKeys = new List<KeyValuePair<float, ValueType>>();
            for (int i = 0; i < keys.Count; i++)
            {
                float dist = time.Angle(keys[i].time);
                if (dist < maxDistance)
                {
                    // Linear falloff: distance 0 gives weight 1, 30 gives 0.75, 90 gives 0.25, and
                    // 120 or more is left out.
                    float weight = ((maxDistance - dist) * maxDistanceInv);

                    float smoothWeight = weight;
                    
                    totalWeight += smoothWeight;

                    pickedKeys.Add(new KeyValuePair<float, ValueType>(smoothWeight, keys[i].value));
                }
            }

            // Two or more keys that are all 120 or farther away fall back to the default value.
            if (pickedKeys.Count == 0)
            {
                return currentValue;
            }

            // Heaviest first, so the first lerp, whose amount is always 1, replaces the default
            // value entirely.
            pickedKeys.Sort((x, y) => Math.Sign(y.Key - x.Key));

            float forwardWeight = 0.0f;
            foreach (var item in pickedKeys)
            {
                float normalizedWeight = (item.Key / totalWeight);
                forwardWeight += normalizedWeight;
                
                // Dividing by the running total turns successive lerps into a weighted average.
                // Example: distances 30 and 90 give weights 0.75 and 0.25; the first step lerps by
                // 0.75/0.75 = 1 to v1, the second by 0.25/1.0 = 0.25, leaving 0.75·v1 + 0.25·v2.
                float backwardLerpWeight = normalizedWeight / forwardWeight;

                currentValue = LerpValueType(currentValue, item.Value, backwardLerpWeight);
            }

            return currentValue;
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

    [Obsolete("Replaced by new AnimX based curves.")]
    public class RadialInterpolationRotationalFloatCurve : RadialInterpolationRotationalCurve<RotationalFloatKey, float>
    {
        protected override RotationalFloatKey CreateKey(Quaternion time, float value) => new RotationalFloatKey(time, value);
        
        internal override float LerpValueType(float value1, float value2, float amount) => Mathf.Lerp(value1, value2, amount);
        internal override float DefaultValueTypeValue() => 0f;
        internal override float ValueDistance(float value1, float value2) => Mathf.Abs(value1 - value2);
    }

    [Obsolete("Replaced by new AnimX based curves.")]
    public class RadialInterpolationRotationalQuaternionCurve : RadialInterpolationRotationalCurve<RotationalQuaternionKey, Quaternion>
    {
        protected override RotationalQuaternionKey CreateKey(Quaternion time, Quaternion value) => new RotationalQuaternionKey(time, value);
        
        /// <summary>
        /// System.Numerics Quaternion.Lerp normalizes its result, so for rotations the chained
        /// blend approximates a weighted average rather than matching it exactly.
        /// </summary>
        internal override Quaternion LerpValueType(Quaternion value1, Quaternion value2, float amount) => Quaternion.Lerp(value1, value2, amount);
        internal override Quaternion DefaultValueTypeValue() => Quaternion.Identity;
        internal override float ValueDistance(Quaternion value1, Quaternion value2) => value1.Angle(value2);
    }

    [Obsolete("Replaced by new AnimX based curves.")]
    public class RadialInterpolationRotationalVector3Curve : RadialInterpolationRotationalCurve<RotationalVector3Key, Vector3>
    {
        protected override RotationalVector3Key CreateKey(Quaternion time, Vector3 value) => new RotationalVector3Key(time, value);
        
        internal override Vector3 LerpValueType(Vector3 value1, Vector3 value2, float amount) => Vector3.Lerp(value1, value2, amount);
        internal override Vector3 DefaultValueTypeValue() => Vector3.Zero;
        internal override float ValueDistance(Vector3 value1, Vector3 value2) => Vector3.Distance(value1, value2);
    }
}
