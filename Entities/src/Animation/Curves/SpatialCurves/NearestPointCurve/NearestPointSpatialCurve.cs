/*
 * A spatial curve whose value at a 3D point is the value of the key nearest that point. The
 * nearest key is found by a linear scan over every key on each evaluation. No index is kept, so
 * the add, remove and clear hooks do nothing.
 */
using System;
using System.Numerics;
using Entities.Animation.Curves.TypedCurves;
using Entities.Animation.Keys;
using Entities.Animation.Keys.SpatialKeys;
using MessagePack;

namespace Entities.Animation.Curves.SpatialCurves.NearestPointCurve;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public abstract class NearestPointSpatialCurve<KeyType, ValueType>
    : TypedSpatialCurve<KeyType, ValueType> where KeyType : TypedSpatialCurveKey<ValueType>
{
    protected override ValueType EvaluateInternal(Vector3 time)
    {
        KeyType nearestKey = null;
        var minDist = float.MaxValue;
        foreach (var key in keys)
        {
            var dist = Vector3.Distance(time, key.time);
            // The strict comparison keeps the earlier key in list order when two keys are equally
            // near.
            if (!(dist < minDist)) continue;

            minDist = dist;
            nearestKey = key;
        }

        if (nearestKey != null) return nearestKey.value;

        return default;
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

    /// <summary>
    /// Unlike the base MoveKey, this one also raises the moved event.
    /// </summary>
    public override void MoveKey(CurveKeyWithTimeDimension<Vector3> key, Vector3 newTime)
    {
        key.SetTime(newTime);
        InvokeOnKeyMoved(key);
    }
}
