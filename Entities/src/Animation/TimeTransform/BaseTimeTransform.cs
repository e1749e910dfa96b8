/*
 * Abstract base for the three MessagePack union cases of time transforms, each converting between
 * layer time and action time in both Time and TimeLong forms. The ITime overloads dispatch on the
 * runtime type to the typed abstract members, so a caller holding only an ITime gets back the
 * matching type. Clone and CopyFrom are part of the contract, though derived types may throw from
 * them.
 */
using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.TimeTransform
{
    /// <summary>
    /// Defines a time relationship between local taketime to actiontime. Local time may loop over its local duration.
    /// </summary>
    [Union(0, typeof(SyncronizedTimeTransform))]
    [Union(1, typeof(ActionTimeTransform))]
    [Union(2, typeof(BezierCurveTimeTransform))]
    [MessagePackObject(keyAsPropertyName: false)]
    public abstract class BaseTimeTransform : ICloneable, ICopyable
    {
        /// <summary>
        /// Remaps a local take time to the time space that actions uses.
        /// </summary>
        /// <param name="layerTime"></param>
        /// <returns></returns>
        public abstract Time RemapTimeToAction(Time layerTime);

        public abstract Time RemapTimeToLayer(Time actionTime);
        public abstract TimeLong RemapTimeToAction(TimeLong layerTime);
        public abstract TimeLong RemapTimeToLayer(TimeLong actionTime);

        /// <summary>
        /// Type patterns never match null, so a null input or any other ITime type reaches the
        /// default branch and sets output to null.
        /// </summary>
        public void RemapTimeToAction(ITime inTime, out ITime output)
        {
            switch (inTime)
            {
                case Time t:
                    output = RemapTimeToAction(t);
                    break;
                case TimeLong tl:
                    output = RemapTimeToAction(tl);
                    break;
                default:
                    output = null;
                    break;
            }
        }

        /// <summary>
        /// Same dispatch in the layer direction, with null output for null or unknown input.
        /// </summary>
        public void RemapTimeToLayer(ITime inTime, out ITime output)
        {
            switch (inTime)
            {
                case Time t:
                    output = RemapTimeToLayer(t);
                    break;
                case TimeLong tl:
                    output = RemapTimeToLayer(tl);
                    break;
                default:
                    output = null;
                    break;
            }
        }


        public abstract void CopyFrom(ICopyable copyable);

        public abstract object Clone();
    }
}
