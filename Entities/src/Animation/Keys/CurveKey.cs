/*
 * CurveKey exposes time and value as object plus a change callback. CurveKeyWithTimeDimension
 * stores a typed time, serialized under "time". Setting the time through either overload assigns
 * it and then raises onKeyChange.
 */
using System;
using MessagePack;

namespace Entities.Animation.Keys
{
    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public abstract class CurveKey
    {
        public abstract object GetTime();
        public abstract object GetValue();
        public abstract void SetTime(object time);
        public abstract void SetValue(object value);
        public abstract bool IsValueEqual(object value);
        /// <summary>
        /// A plain delegate property rather than an event, so any code holding the key can replace
        /// or clear it; it is not serialized.
        /// </summary>
        [IgnoreMember]
        public EventHandler onKeyChange { get; set; }
    }

    [MessagePackObject]
    [Obsolete("Use AnimX version instead.")]
    public abstract class CurveKeyWithTimeDimension<TimeType> : CurveKey
    {
        [Key("time")]
        public TimeType time { get; protected set; }

        public CurveKeyWithTimeDimension(TimeType time)
        {
            this.time = time;
        }

        public override object GetTime()
        {
            return time;
        }

        public override void SetTime(object time)
        {
            // Casts and forwards to the typed overload; an argument of the wrong type throws
            // InvalidCastException.
            SetTime((TimeType)time);
        }

        internal void SetTime(TimeType newTime)
        {
            time = newTime;
            onKeyChange?.Invoke(this, EventArgs.Empty);
        }
    }
}
