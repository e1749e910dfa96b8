/*
 * Defines the untyped base for the older keyframe curves and a generic layer that fixes the time
 * dimension. Callers work through object-typed times and values. CurveWithTimeDimension casts the
 * incoming time to its type parameter and forwards it to TypedEvaluation, so a time of any other
 * type throws InvalidCastException. Subclasses raise the added, removed and moved events through
 * the protected Invoke helpers, because a C# event can only be invoked from inside its declaring
 * class.
 */
using System;
using Entities.Animation.Actions;
using Entities.Animation.Keys;
using MessagePack;

namespace Entities.Animation.Curves
{
    /// <summary>
    /// This class represents the basic curve interface. 
    /// It declares the minimum interface and provides custom event to easy reacting on change.
    /// </summary>
    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class Curve
    {
        /// <summary>
        /// Not serialized; each subclass derives the count from whatever key storage it keeps.
        /// </summary>
        [IgnoreMember]
        public abstract int keyCount { get; }

        /// <summary>
        /// Not serialized, so it has to be set again after a curve is deserialized.
        /// </summary>
        [IgnoreMember]
        public BaseAction actionReference { get; set; }

        /// <summary>
        /// Stored under the "Path" key; it is the only member of this base class that MessagePack
        /// writes out.
        /// </summary>
        [Key("Path")]
        public string path { get; set; }

        public abstract Type GetTimeType();
        public abstract Type GetValueType();
        public abstract object Evaluate(object time);
        public abstract CurveKey GetBaseKeyAt(int index);
        public abstract CurveKey AddKey(object time, object value);
        public abstract bool RemoveKey(CurveKey key);
        public abstract void TrimRight(object time);
        public abstract void ClearKeys();

        public event EventHandler<CurveKey> onKeyAdded;
        public event EventHandler<CurveKey> onKeyRemoved;
        public event EventHandler<CurveKey> onKeyMoved;

        /// <summary>
        /// Each Invoke helper does nothing when no handler is subscribed.
        /// </summary>
        protected virtual void InvokeOnKeyAdded(CurveKey key)
        {
            onKeyAdded?.Invoke(this, key);
        }

        protected virtual void InvokeOnKeyRemoved(CurveKey key)
        {
            onKeyRemoved?.Invoke(this, key);
        }

        protected virtual void InvokeOnKeyMoved(CurveKey key)
        {
            onKeyMoved?.Invoke(this, key);
        }

        /// <summary>
        /// Empty hook that subclasses may override to do work after deserialization.
        /// </summary>
        public virtual void Deserialize() { }
    }

    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class CurveWithTimeDimension<Time> : Curve
    {
        public override Type GetTimeType()
        {
            return typeof(Time);
        }

        public override object Evaluate(object time)
        {
            return TypedEvaluation((Time)time);
        }

        public abstract object TypedEvaluation(Time time);

        public abstract void MoveKey(CurveKeyWithTimeDimension<Time> key, Time newTime);
    }
}
