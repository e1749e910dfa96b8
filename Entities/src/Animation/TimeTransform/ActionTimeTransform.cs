/*
 * Maps layer time into an action's time window. Layer time is multiplied by speed, wrapped into
 * one window length when loop is set, and offset by actionStart; RemapTimeToLayer undoes the
 * offset and the speed but not the wrap. Time (float seconds) and TimeLong overloads follow the
 * same steps. The Time-valued legacy keys "actionStart" and "actionEnd" are setter-only and
 * forward into the TimeLong fields through ticks. GenerateNewTrimmed builds a new transform with
 * the same loop and speed and a new window.
 */
using System;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.TimeTransform
{
    [MessagePackObject(keyAsPropertyName: false)]
    public class ActionTimeTransform : BaseTimeTransform, ICloneable
    {
        [Key("actionStartLong"), ExposedProperty("Action Start")]
        public TimeLong actionStart;

        /// <summary>
        /// Has only a setter, so this key can only feed a value into actionStart, converted through
        /// ticks.
        /// </summary>
        [Key("actionStart")]
        public Time actionStartLegacy
        {
            set => SetActionStart(value);
        }

        [Key("actionEndLong"), ExposedProperty("Action End")]
        public TimeLong actionEnd;

        [Key("actionEnd")]
        public Time actionEndLegacy
        {
            set => SetActionEnd(value);
        }

        [Key("loop"), ExposedProperty("Loop")]
        public bool loop = false;

        /// <summary>
        /// Serialized as "scale". Layer time is multiplied by it; with 0, RemapTimeToLayer divides
        /// by zero.
        /// </summary>
        [Key("scale"), ExposedProperty("Scale Time")]
        public float speed = 1f;

        /// <summary>
        /// Becomes negative if actionEnd precedes actionStart.
        /// </summary>
        [IgnoreMember] public TimeLong duration
        {
            get => actionEnd - actionStart;
        }


        /// <summary>
        /// Not serialized, and Clone and CopyFrom leave it out.
        /// </summary>
        [IgnoreMember] [ExposedProperty("Range", customSetter = "CopyRangeFrom")]
        public TimeRangeLong rangeLong = new TimeRangeLong();

        public void SetActionStart(ITime time) => actionStart.SetTicks(time.GetTicks());

        public void SetActionEnd(ITime time) => actionEnd.SetTicks(time.GetTicks());

        /// <summary>
        /// Copies the four serialized fields; rangeLong starts fresh.
        /// </summary>
        public override object Clone()
        {
            return new ActionTimeTransform()
            {actionStart = actionStart, actionEnd = actionEnd, loop = loop, speed = speed};
        }

        /// <summary>
        /// Any other transform type is ignored without changing this one.
        /// </summary>
        public override void CopyFrom(ICopyable copyable)
        {
            if (copyable is ActionTimeTransform ato)
            {
                actionStart = ato.actionStart;
                actionEnd = ato.actionEnd;
                loop = ato.loop;
                speed = ato.speed;
            }
        }

        /// <summary>
        /// Wrapping happens before actionStart is added, so at stays relative to the window. For
        /// example, with speed 2, a window from 1s to 3s, loop on and layer time 2.5s: at = 5,
        /// duration = 2, and 5 − floor(2.5)·2 = 1, giving 2s.
        /// </summary>
        public override Time RemapTimeToAction(Time layertime)
        {
            // The product is narrowed to float precision before being held as a double.
            double at = (float) (layertime * speed);

            // A zero-length window skips the loop step, which would otherwise divide by a zero
            // duration; the time is only offset.
            if (this.actionEnd == this.actionStart)
            {
                return new Time(this.actionStart.GetSeconds() + (float) at);
            }

            if (this.loop)
            {
                // Because of Math.Floor, negative times also wrap forward. For example, at = −0.5
                // with duration 2 gives floor(−0.25) = −1 and at = 1.5.
                at -= Math.Floor(at / duration.GetSecondsDouble()) * duration.GetSecondsDouble();
            }

            return new Time(this.actionStart.GetSeconds() + (float) at);
        }

        /// <summary>
        /// Inverse of the offset and the speed only; looped times come back in the first cycle. For
        /// example, 2s with start 1s and speed 2 gives 0.5s.
        /// </summary>
        public override Time RemapTimeToLayer(Time actiontime)
        {
            return new Time((float) ((actiontime.GetSeconds() - this.actionStart.GetSeconds()) / speed));
        }

        /// <summary>
        /// Same steps as the Time overload, with the wrap amount computed in seconds.
        /// </summary>
        public override TimeLong RemapTimeToAction(TimeLong layertime)
        {
            var at = layertime * (double) speed;

            if (this.actionEnd == this.actionStart)
            {
                return this.actionStart + at;
            }

            if (this.loop)
            {
                at -= Math.Floor(at.GetSecondsDouble() / duration.GetSecondsDouble()) *
                      duration.GetSecondsDouble();
            }

            return this.actionStart + at;
        }

        public override TimeLong RemapTimeToLayer(TimeLong actiontime)
        {
            return new TimeLong((actiontime.GetSecondsDouble() - this.actionStart.GetSeconds()) /
                                speed);
        }

        /// <summary>
        /// start and end are layer times passed through this transform, so with loop on both land
        /// inside the current window.
        /// </summary>
        public ActionTimeTransform GenerateNewTrimmed(TimeLong start, TimeLong end)
        {
            return new ActionTimeTransform()
            {
                actionStart = RemapTimeToAction(start),
                actionEnd = RemapTimeToAction(end),
                loop = loop,
                speed = speed
            };
        }

        /// <summary>
        /// The range is taken as action time directly and converted through float seconds into
        /// TimeLong.
        /// </summary>
        public ActionTimeTransform GenerateNewTrimmed(TimeRange newRange)
        {
            return new ActionTimeTransform()
            {
                actionStart = new TimeLong((double) newRange.start.GetSeconds()),
                actionEnd = new TimeLong((double) newRange.end.GetSeconds()),
                loop = loop,
                speed = speed
            };
        }

        /// <summary>
        /// Copies the range ends as the new window without remapping.
        /// </summary>
        public ActionTimeTransform GenerateNewTrimmed(TimeRangeLong newRange)
        {
            return new ActionTimeTransform()
            {
                actionStart = newRange.start,
                actionEnd = newRange.end,
                loop = loop,
                speed = speed
            };
        }
    }
}
