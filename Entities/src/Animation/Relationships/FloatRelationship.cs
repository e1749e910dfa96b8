/*
 * Relationship driven by a Time value read from the property at relationshipPath. It overrides
 * GetRelationValue so that a float property is also accepted and wrapped as Time, which matches
 * the Time-or-Single check in RelationshipPathIsValid. The default blend ratio is
 * LinearTimeFloatCurve.One.
 */
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Components.Animation;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Relationships
{
    [MessagePackObject]
    public class FloatRelationship : TypedRelationship<Time, TimeCurve, TimeCurveCollection, TimeConstraintContainer,
        TimeConstraintCollection, TimeAction>
    {
        internal override Time GetRelationValue(AnimatableComponent component)
        {
            var path = component.ResolvePath(relationshipPath);
            // Float is tested before Time. Any other value, including null, yields default(Time),
            // so the blend curve is sampled at the default time.
            if (path.targetProperty.GetValue() is float fval) return new Time(fval);
            else if (path.targetProperty.GetValue() is Time timeval) return timeval;
            else return default;
        }

        [Key("blendratio")] public override ICurveTypedEvaluater<Time, float> blend { get; set; } = LinearTimeFloatCurve.One();
    }
}
