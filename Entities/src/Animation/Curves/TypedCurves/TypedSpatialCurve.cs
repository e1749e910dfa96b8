/*
 * A generic base for curves keyed by 3D points. It owns the serialized key list, passes adds and
 * removes through subclass hooks before the base class's events fire, and forwards evaluation to
 * the subclass's EvaluateInternal. The object-typed overloads cast to Vector3 and ValueType before
 * handing off to the typed ones.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Keys;
using Entities.Animation.Keys.SpatialKeys;
using MessagePack;

namespace Entities.Animation.Curves.TypedCurves;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public abstract class TypedSpatialCurve<KeyType, ValueType>
    : SpatialCurve, ICurveTypedEvaluater<Vector3, ValueType> where KeyType : TypedSpatialCurveKey<ValueType>
{
    [IgnoreMember] public override int keyCount => keys.Count;

    public override Type GetValueType()
    {
        return typeof(ValueType);
    }

    public override object TypedEvaluation(Vector3 time)
    {
        return EvaluateInternal(time);
    }

    public ValueType Evaluate(Vector3 time)
    {
        return EvaluateInternal(time);
    }

    public override CurveKey GetBaseKeyAt(int index)
    {
        return keys[index];
    }

    /// <summary>
    /// The unboxing casts throw InvalidCastException when time is not a Vector3 or value is not
    /// exactly ValueType.
    /// </summary>
    public override CurveKey AddKey(object time, object value)
    {
        var key = CreateKey((Vector3)time, (ValueType)value);
        return (CurveKey)AddKey(key);
    }

    /// <summary>
    /// Spatial curves do not support trimming; any call throws.
    /// </summary>
    public override void TrimRight(object time)
    {
        throw new NotSupportedException();
    }

    public override bool RemoveKey(CurveKey key)
    {
        if (key is KeyType typedKey && keys.Contains(typedKey)) return RemoveKey(typedKey);

        return false;
    }

    /// <summary>
    /// This clears the keys without raising per-key removal events; only the subclass hook is
    /// notified.
    /// </summary>
    public override void ClearKeys()
    {
        keys.Clear();
        OnAllKeysClearedInternal();
    }

    /// <summary>
    /// The order matters: the subclass hook updates its own state before listeners hear about the
    /// new key.
    /// </summary>
    public KeyType AddKey(KeyType key)
    {
        keys.Add(key);
        OnKeyAddedInternal(key);
        InvokeOnKeyAdded(key);
        return key;
    }

    public bool RemoveKey(KeyType key)
    {
        if (keys.Contains(key))
        {
            keys.Remove(key);
            OnKeyRemovedInternal(key);
            InvokeOnKeyRemoved(key);
            return true;
        }

        return false;
    }

    /// <summary>
    /// This only changes the key's time and runs no hook or event, so a subclass that needs
    /// notification must override it.
    /// </summary>
    public override void MoveKey(CurveKeyWithTimeDimension<Vector3> key, Vector3 newTime)
    {
        key.SetTime(newTime);
    }

    protected abstract ValueType EvaluateInternal(Vector3 time);

    protected abstract void OnKeyAddedInternal(KeyType key);
    protected abstract void OnKeyRemovedInternal(KeyType key);
    protected abstract void OnAllKeysClearedInternal();
    protected abstract KeyType CreateKey(Vector3 time, ValueType value);

    /// <summary>
    /// The list is serialized under the string key "Keys". AddKey appends, so list order follows
    /// insertion.
    /// </summary>
    [Key("Keys")] protected List<KeyType> keys { get; set; } = new();
}
