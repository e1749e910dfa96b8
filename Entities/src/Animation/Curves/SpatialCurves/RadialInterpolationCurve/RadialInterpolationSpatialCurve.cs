/*
 * Blends key values by their distance from a 3D query point. Keys within a fixed reach of 120
 * units get a weight that falls linearly from 1 at the point to 0 at the edge. The weighted
 * average is built step by step with the subclass's LerpValueType, so subclasses supply the
 * blending and a default value.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Curves.TypedCurves;
using Entities.Animation.Keys.SpatialKeys;

namespace Entities.Animation.Curves.SpatialCurves.RadialInterpolationCurve;

[Obsolete("Replaced by new AnimX based curves.")]
public abstract class RadialInterpolationSpatialCurve<KeyType, ValueType>
    : TypedSpatialCurve<KeyType, ValueType> where KeyType : TypedSpatialCurveKey<ValueType>
{
    protected override ValueType EvaluateInternal(Vector3 time)
    {
        var returnValue = DefaultValueTypeValue();

        if (keys.Count == 0)
            return returnValue;
        // A single key wins regardless of distance; the 120-unit reach applies only when there are
        // two or more keys.
        if (keys.Count == 1) return keys[0].value;

        var range = 120f;
        var maxRadius = 1f / range;
        float radiusSum = 0;
        var keyDistances = new List<KeyValuePair<float, ValueType>>();
        for (var i = 0; i < keys.Count; i++)
        {
            var keyDistance = Vector3.Distance(time, keys[i].time);
            if (keyDistance >= range) continue;

            // The weight is (range - distance) / range, so a key 30 units away gets 0.75.
            var distance = range - keyDistance;
            distance *= maxRadius;

            float radius = distance;
            radiusSum += radius;
            keyDistances.Add(new KeyValuePair<float, ValueType>(radius, keys[i].value));
        }

        if (keyDistances.Count == 0) return returnValue;

        keyDistances.Sort((x, y) => { return Math.Sign(y.Key - x.Key); });

        float weightSum = 0;
        foreach (var keyDist in keyDistances)
        {
            var weight = keyDist.Key / radiusSum;

            weightSum += weight;

            // This is a running weighted average. The first step has moveWeight 1 and fully
            // replaces the default. Example: weights 2/3 and 1/3 give A, then Lerp(A, B, 1/3),
            // which is 2/3 A + 1/3 B.
            float moveWeight = weight / weightSum;
            returnValue = LerpValueType(returnValue, keyDist.Value, moveWeight);
        }

        return returnValue;
    }

    internal abstract ValueType LerpValueType(ValueType value1, ValueType value2, float amount);
    internal abstract ValueType DefaultValueTypeValue();
    internal abstract float ValueDistance(ValueType value1, ValueType value2);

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
