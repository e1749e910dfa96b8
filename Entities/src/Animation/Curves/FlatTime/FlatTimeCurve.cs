/*
 * Gives linear time curves step interpolation: between two keys the value stays at the earlier
 * key's value and switches to the later key's value only when the interpolation fraction reaches
 * 1.
 */
using System;
using Entities.Animation.Curves.LinearCurves;
using Entities.Animation.Keys.TimeKeys;
using MessagePack;

namespace Entities.Animation.Curves.FlatTime;

/// <summary>
///     Interpolates flat between two keys with the <typeparam name="ValueType">ValueType</typeparam> type.
/// </summary>
[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public abstract class FlatTimeCurve<KeyType, ValueType> : LinearTimeCurve<KeyType, ValueType>
    where KeyType : TypedTimeCurveKey<ValueType>
{
    protected override ValueType KeyInterpolation(float amount, KeyType from, KeyType to)
    {
        if (amount < 1f)
            return from.value;

        return to.value;
    }
}
