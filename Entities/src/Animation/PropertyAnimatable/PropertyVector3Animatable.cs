/*
 * Vector3 property that can be animated: it converts implicitly to its current value, stores an
 * optional custom getter in the base class's getter field, and builds Vector3Curve instances from
 * a key count, key type, start time and sampling rate; the Curve alias names the same Vector3Curve
 * type.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Components.Animation;
using Entities.Animation.Actions.LiveActions;
using EntityTypes;
using Curve = Entities.Animation.AnimXCurves.Vector3Curve;


namespace Entities.Animation.PropertyAnimatable
{
    public class PropertyVector3Animatable : PropertyAnimatable<Vector3,Vector3Curve>
    {
	    public static implicit operator Vector3(PropertyVector3Animatable t) => t.value;

        public PropertyVector3Animatable(Func<Vector3> customGetter = null) : base()
        {
            getter = customGetter;
        }
        
        public override Vector3Curve AllocTypedCurve(int keyCount, CurveKeyType keyType, TimeLong startTime, double samplingRate)
        {
            return new Vector3Curve(keyCount, keyType, startTime, samplingRate);
        }
    }
}
