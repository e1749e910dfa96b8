/*
 * Stores a legacy rotational curve's keys in a plain list and implements adding, removing,
 * clearing and moving keys on top of it, leaving evaluation and per-change hooks to subclasses.
 * Add and remove call the subclass hook first and then the base InvokeOnKeyAdded or
 * InvokeOnKeyRemoved, so subclass state is updated before listeners run.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using Entities.Animation.Keys;
using MessagePack;

namespace Entities.Animation.Curves.RotationalCurves
{
    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class TypedRotationalCurve<KeyType, ValueType> : RotationalCurve, ICurveTypedEvaluater<Quaternion, ValueType>
        where KeyType : Keys.RotationalKeys.TypedRotationalCurveKey<ValueType>
    {
        [Key("Keys")] protected List<KeyType> keys { get; set; } = new List<KeyType>();

        protected abstract ValueType EvaluateInternal(Quaternion time);
        protected abstract void OnKeyAddedInternal(KeyType key);
        protected abstract void OnKeyRemovedInternal(KeyType key);
        protected abstract void OnAllKeysClearedInternal();

        protected abstract KeyType CreateKey(Quaternion time, ValueType value);
        
        [IgnoreMember] public override int keyCount => keys.Count;
        
        public override Type GetValueType() => typeof(ValueType);
        public override object TypedEvaluation(Quaternion time) => EvaluateInternal(time);
        public ValueType Evaluate(Quaternion time) => EvaluateInternal(time);
        public override CurveKey GetBaseKeyAt(int index) => keys[index];

        /// <summary>
        /// Unboxing casts: a time that is not a Quaternion or a value that is not ValueType throws
        /// InvalidCastException.
        /// </summary>
        public override CurveKey AddKey(object time, object value)
        {
            KeyType key = CreateKey((Quaternion) time, (ValueType) value);
            return AddKey(key);
        }

        /// <summary>
        /// Rotational curves cannot be trimmed; this always throws.
        /// </summary>
        public override void TrimRight(object time)
        {
            throw new NotSupportedException();
        }

        public override bool RemoveKey(CurveKey key)
        {
            // A key of another type, or one not in this curve, returns false without touching the
            // list.
            if ((key as KeyType) != null && keys.Contains((KeyType) key))
            {
                return RemoveKey((KeyType) key);
            }
            return false;
        }

        public override void ClearKeys()
        {
            // Unlike add and remove, clearing raises no key event; only the subclass hook runs.
            keys.Clear();
            OnAllKeysClearedInternal();
        }

        public KeyType AddKey(KeyType key)
        {
            // Appends without sorting or a duplicate check.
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
        /// Changes the key's time in place and raises the moved event; no subclass hook is called.
        /// </summary>
        public override void MoveKey(CurveKeyWithTimeDimension<Quaternion> key, Quaternion newTime)
        {
            key.SetTime(newTime);
            
            InvokeOnKeyMoved(key);
        }
    }
}
