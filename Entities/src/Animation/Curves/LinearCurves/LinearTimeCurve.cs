/*
 * Keeps a time-ordered copy of the curve's keys and uses it to evaluate, navigate and edit the
 * curve. The serialized key list in the base class is the source of truth. sortedKeys mirrors it,
 * keyed by key time, and is updated by the base class's add, remove and clear hooks and rebuilt
 * after deserialization or a batch removal. To evaluate, the class finds the keys on either side
 * of a time and passes the fraction between them to the subclass's KeyInterpolation, so subclasses
 * only decide how two key values blend.
 */
using System;
using System.Collections.Generic;
using Entities.Animation.Curves.TypedCurves;
using Entities.Animation.Keys;
using Entities.Animation.Keys.TimeKeys;
using Entities.Helper;
using EntityTypes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Curves.LinearCurves;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public abstract class LinearTimeCurve<KeyType, ValueType> : TypedTimeCurve<KeyType, ValueType>
    where KeyType : TypedTimeCurveKey<ValueType>
{
    [IgnoreMember] private readonly ILogger _logger;

    /// <summary>
    /// This mirror is not serialized. Because a SortedList is keyed by time, it cannot hold two
    /// keys at the same time, and Add throws on such a duplicate.
    /// </summary>
    [IgnoreMember]
    protected readonly SortedList<Time, KeyType> sortedKeys = new();

    public LinearTimeCurve()
    {
        _logger = Abstractions.Helper.Logger.GetLogger<LinearTimeCurve<KeyType, ValueType>>();
    }

    /// <summary>
    /// This is zero for an empty curve or a single key, because start and end then coincide.
    /// </summary>
    [IgnoreMember] public override float duration => (float)(endTime - startTime);

    [IgnoreMember] public override Time startTime => keyCount > 0 ? sortedKeys.Keys[0] : Time.zero;

    [IgnoreMember] public override Time endTime => keyCount > 0 ? sortedKeys.Keys[sortedKeys.Count - 1] : Time.zero;

    [IgnoreMember] public KeyType firstKey => keyCount <= 0 ? default : sortedKeys.Values[0];

    [IgnoreMember] public KeyType lastKey => keyCount <= 0 ? default : sortedKeys.Values[keyCount - 1];

    /// <summary>
    /// The serializer ignores sortedKeys, so it must be rebuilt here from the restored keys list.
    /// </summary>
    public override void Deserialize()
    {
        base.Deserialize();
        sortedKeys.Clear();
        foreach (var key in keys) sortedKeys.Add(key.time, key);
    }

    /// <summary>
    /// Times outside the key span clamp to the first or last index, and an empty curve yields index
    /// -1 and null. Only times strictly inside the span go through the binary search.
    /// </summary>
    public override TimeCurveKey FindClosestKey(Time time, out int index)
    {
        if (sortedKeys.Count == 0)
        {
            index = -1;
            return null;
        }

        if (sortedKeys.Count == 1)
            index = 0;
        else if (time >= sortedKeys.Keys[keyCount - 1])
            index = keyCount - 1;
        else if (time <= sortedKeys.Keys[0])
            index = 0;
        else
            index = SearchUtils.FindClosestIndexBinarySearch(sortedKeys.Keys, (float)time);

        return (TimeCurveKey)sortedKeys.Values[index];
    }

    public override TimeCurveKey GetOrCreateFirstKey()
    {
        // On an empty curve this adds a key at time zero with the default value, so the result is
        // never taken from an empty list.
        return keyCount == 0 ? (TimeCurveKey)AddKey(Time.zero, default(ValueType)) : GetKeyAt(0);
    }


    public override TimeCurveKey GetKeyAt(int index)
    {
        return (TimeCurveKey)sortedKeys.Values[index];
    }

    public override CurveKey GetBaseKeyAt(int index)
    {
        return GetKeyAt(index);
    }

    public override int GetKeyIndexFromKey(TimeCurveKey key)
    {
        if (key is KeyType typedKey && keys.Contains(typedKey)) return sortedKeys.IndexOfValue(typedKey);

        _logger.Error("Error: given key is not part of curve.");
        return -1;
    }

    public override TimeCurveKey GetNextKey(CurveKeyWithTimeDimension<Time> currentKey)
    {
        if (currentKey is KeyType typedKey && keys.Contains(typedKey))
        {
            var currentIndex = sortedKeys.IndexOfValue(typedKey);

            // Past the last key, the default of KeyType is returned.
            var nextKey = (currentIndex + 1 >= sortedKeys.Count) ? default : sortedKeys.Values[currentIndex + 1];

            return (TimeCurveKey)nextKey;
        }

        _logger.Error("Error: given key is not part of curve.");
        return null;
    }

    public override TimeCurveKey GetPreviousKey(CurveKeyWithTimeDimension<Time> currentKey)
    {
        if (currentKey is KeyType typedKey && keys.Contains(typedKey))
        {
            var currentIndex = sortedKeys.IndexOfValue(typedKey);

            var PreviousKey = (currentIndex <= 0) ? default : sortedKeys.Values[currentIndex - 1];

            return (TimeCurveKey)PreviousKey;
        }

        _logger.Error("Error: given key is not part of curve.");
        return null;
    }

    /// <summary>
    /// The key is taken out of sortedKeys before its time changes, because the list is keyed by
    /// time. If another key already sits at the new time, the old time is restored and the key is
    /// re-inserted, so the curve stays unchanged and no moved event fires.
    /// </summary>
    public override void MoveKey(CurveKeyWithTimeDimension<Time> key, Time newTime)
    {
        if (key is KeyType typedKey && keys.Contains(typedKey))
        {
            var oldIndex = sortedKeys.IndexOfValue(typedKey);
            var oldTime = key.time;
            sortedKeys.RemoveAt(oldIndex);

            key.SetTime(newTime);

            if (sortedKeys.ContainsKey(key.time))
            {
                _logger.Error("Error: another key already exists at the given time.");
                key.SetTime(oldTime);
                sortedKeys.Add(oldTime, typedKey);
                return;
            }

            sortedKeys.Add(key.time, typedKey);
            InvokeOnKeyMoved(key);
        }
        else
        {
            _logger.Error("Error: given key is not part of curve.");
        }
    }

    /// <summary>
    /// Example: keys at 0 and 2 with time 0.5 give amount 0.25 for KeyInterpolation. With a single
    /// key, or a time at or outside either end, the nearest end key's value is returned; with no
    /// keys, the default.
    /// </summary>
    protected override ValueType EvaluateInternal(Time time)
    {
        var foundKeys = BinarySearch(time, out var left, out var right);
        if (foundKeys == 0)
            return default;

        if (foundKeys == 1)
            return left.value;

        var linearDuration = (float)(right.time - left.time);
        // Two bracketing keys at the same time would divide by zero, so the left value is returned
        // instead.
        if (linearDuration == 0) return left.value;

        var amount = (float)(time - left.time) / linearDuration;
        var value = KeyInterpolation(amount, left, right);

        return value;
    }

    protected abstract ValueType KeyInterpolation(float amount, KeyType from, KeyType to);


    /// <summary>
    /// Returns the keys from the one closest to range.start through the one closest to range.end,
    /// inclusive. Returns null when the curve has fewer than two keys or both ends resolve to the
    /// same index.
    /// </summary>
    public KeyType[] GetKeysByRange(TimeRange range)
    {
        if (sortedKeys.Count <= 1) return null;


        var startKey = FindClosestKey(range.start, out var startIndex);
        var endKey = FindClosestKey(range.end, out var endIndex);

        if (startIndex < 0 || endIndex < 0 || endIndex - startIndex <= 0) return null;

        var rangeKeys = new KeyType[endIndex - startIndex + 1];
        for (var i = startIndex; i <= endIndex; i++) rangeKeys[i - startIndex] = sortedKeys.Values[i];

        return rangeKeys;
    }

    /// <summary>
    /// Returns the number of keys found. It is 0 when empty. It is 1, with only left set, for a
    /// single key or a time at or beyond either end. It is 2 for a time strictly inside the span,
    /// with left at the index from FindClosestIndexBinarySearch and right at the next index.
    /// </summary>
    public int BinarySearch(Time time, out KeyType left, out KeyType right)
    {
        left = default;
        right = default;

        if (sortedKeys.Count == 0)
            return 0;

        if (sortedKeys.Count == 1)
        {
            left = sortedKeys.Values[0];
            return 1;
        }

        if (time >= sortedKeys.Keys[sortedKeys.Count - 1])
        {
            left = sortedKeys.Values[sortedKeys.Count - 1];
            return 1;
        }

        if (time <= sortedKeys.Keys[0])
        {
            left = sortedKeys.Values[0];
            return 1;
        }

        var closestIndex = SearchUtils.FindClosestIndexBinarySearch(sortedKeys.Keys, (float)time);

        left = sortedKeys.Values[closestIndex];
        right = sortedKeys.Values[closestIndex + 1];
        return 2;
    }


    protected override void OnAllKeysClearedInternal()
    {
        sortedKeys.Clear();
    }

    protected override void OnKeyAddedInternal(KeyType key)
    {
        sortedKeys.Add(key.time, key);
    }

    /// <summary>
    /// A batch removal empties the mirror first, so each OnKeyRemovedInternal call in the batch
    /// finds nothing to remove, and OnEndMultiKeyRemovedInternal rebuilds the mirror from keys.
    /// Between the two calls the curve evaluates as empty.
    /// </summary>
    protected override void OnStartMultiKeyRemovedInternal()
    {
        sortedKeys.Clear();
    }

    protected override void OnKeyRemovedInternal(KeyType key)
    {
        sortedKeys.Remove(key.time);
    }

    protected override void OnEndMultiKeyRemovedInternal()
    {
        foreach (var key in keys) sortedKeys.Add(key.time, key);
    }
}
