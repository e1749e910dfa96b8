/*
 * A generic base for time-keyed curves. It owns the serialized key list, passes every add and
 * remove through subclass hooks before the base class's events fire, and forwards evaluation to
 * EvaluateInternal. A batch removal is wrapped between StartMultiRemoveKeys and
 * EndMultiRemoveKeys, so a subclass can suspend and rebuild its derived state once rather than per
 * key. TrimRight uses this pairing.
 */
using System;
using System.Collections.Generic;
using Entities.Animation.Keys;
using Entities.Animation.Keys.TimeKeys;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves.TypedCurves;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public abstract class TypedTimeCurve<KeyType, ValueType>
    : TimeCurve, ICurveTypedEvaluater<Time, ValueType> where KeyType : TypedTimeCurveKey<ValueType>
{
    [IgnoreMember] public override int keyCount => keys.Count;

    public override Type GetValueType()
    {
        return typeof(ValueType);
    }

    public override object TypedEvaluation(Time time)
    {
        return EvaluateInternal(time);
    }

    public override CurveKey GetBaseKeyAt(int index)
    {
        return keys[index];
    }

    public override CurveKey AddKey(object time, object value)
    {
        var key = CreateKey((Time)time, (ValueType)value);
        return (CurveKey)AddKey(key);
    }

    public override void AddTimeCurveKey(TimeCurveKey key)
    {
        AddKey(key as KeyType);
    }

    public override bool RemoveKey(CurveKey key)
    {
        if (key is KeyType typedKey && keys.Contains(typedKey)) return RemoveKey((KeyType)key);

        return false;
    }

    /// <summary>
    /// time must be a boxed TimeLong; it is converted to seconds, and keys later than that are
    /// removed. The backward scan stops at the first key not later than the cutoff, so only a
    /// trailing run of the list is removed, in list order: keys at 1, 2 and 3 with a cutoff of 1.5
    /// lose 3 and 2.
    /// </summary>
    public override void TrimRight(object time)
    {
        var timeLong = (TimeLong)time;

        var secondsTime = timeLong.GetSeconds();

        var keysToRemove = new List<KeyType>();
        for (var i = keys.Count - 1; i >= 0; i--)
        {
            var curKeyTime = (Time)((CurveKey)keys[i]).GetTime();

            if (curKeyTime <= secondsTime) break;

            keysToRemove.Add(keys[i]);
        }

        // Keys are collected first and removed inside the batch calls, so the list is not modified
        // while it is being scanned and subclasses rebuild only once.
        StartMultiRemoveKeys();
        foreach (var key in keysToRemove) RemoveKey(key);

        EndMultiRemoveKeys();
    }

    public override void ClearKeys()
    {
        keys.Clear();
        OnAllKeysClearedInternal();
    }

    public KeyType AddKey(KeyType key)
    {
        keys.Add(key);
        OnKeyAddedInternal(key);
        InvokeOnKeyAdded(key);
        return key;
    }

    /// <summary>
    /// This must be paired with EndMultiRemoveKeys; in LinearTimeCurve the sorted mirror is empty
    /// between the two calls.
    /// </summary>
    public void StartMultiRemoveKeys()
    {
        OnStartMultiKeyRemovedInternal();
    }

    /// <summary>
    /// This method does not check membership itself; the CurveKey overload and TrimRight pass only
    /// keys taken from the list.
    /// </summary>
    public bool RemoveKey(KeyType key)
    {
        keys.Remove(key);
        OnKeyRemovedInternal(key);
        InvokeOnKeyRemoved(key);
        return true;
    }

    public void EndMultiRemoveKeys()
    {
        OnEndMultiKeyRemovedInternal();
    }

    public ValueType Evaluate(Time time)
    {
        return EvaluateInternal(time);
    }

    protected abstract ValueType EvaluateInternal(Time time);

    protected abstract void OnKeyAddedInternal(KeyType key);
    protected abstract void OnKeyRemovedInternal(KeyType key);
    protected abstract void OnStartMultiKeyRemovedInternal();
    protected abstract void OnEndMultiKeyRemovedInternal();
    protected abstract void OnAllKeysClearedInternal();
    protected abstract KeyType CreateKey(Time time, ValueType value);

    [Key("Keys")] protected List<KeyType> keys { get; set; } = new();
}
