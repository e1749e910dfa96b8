/*
 * Identity time transform: every remap returns its input, so action time equals layer time in both
 * Time and TimeLong forms. It holds no state, and its Clone and CopyFrom throw
 * NotSupportedException, so generic copying code must not pass it.
 */
using System;
using Entities.Animation.Curves;
using Entities.Animation.Curves.TimeCurves.BezierCurves;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.TimeTransform
{
    [MessagePackObject(keyAsPropertyName: false)]
    public class SyncronizedTimeTransform : BaseTimeTransform
    {
        public override object Clone()
        {
            throw new NotSupportedException();
        }

        public override void CopyFrom(ICopyable copyable)
        {
            throw new NotSupportedException();
        }

        public override Time RemapTimeToAction(Time layertime) => layertime;

        public override Time RemapTimeToLayer(Time actionTime) => actionTime;

        public override TimeLong RemapTimeToAction(TimeLong layertime) => layertime;

        public override TimeLong RemapTimeToLayer(TimeLong actionTime) => actionTime;
    }
}
