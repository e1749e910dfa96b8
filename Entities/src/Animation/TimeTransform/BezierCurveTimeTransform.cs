/*
 * Time transform driven by a Bezier time curve: layer time is fed to localTime, and the curve's
 * output is the action time. Mapping back is the identity, so RemapTimeToLayer does not invert the
 * curve. Clone and CopyFrom throw NotSupportedException, so generic copying code must not reach
 * this type.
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
    public class BezierCurveTimeTransform : BaseTimeTransform
    {
        [Key("localTime"), ExposedProperty("Local Time")]
        public BezierTimeFloatCurve localTime { get; set; } = BezierTimeFloatCurve.Linear();


        public override object Clone()
        {
            throw new NotSupportedException();
        }

        public override void CopyFrom(ICopyable copyable)
        {
            throw new NotSupportedException();
        }

        public override Time RemapTimeToAction(Time layertime)
        {
            return (Time) localTime.Evaluate(layertime);
        }

        public override Time RemapTimeToLayer(Time actionTime)
        {
            return actionTime;
        }

        public override TimeLong RemapTimeToAction(TimeLong layertime)
        {
            // Goes through float seconds, so TimeLong precision is reduced to float on the way in.
            return new TimeLong((double) localTime.Evaluate(new Time((float) layertime.GetSecondsDouble())));
        }

        public override TimeLong RemapTimeToLayer(TimeLong actionTime)
        {
            return actionTime;
        }
    }
}
