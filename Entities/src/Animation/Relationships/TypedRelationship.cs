/*
 * Generic core of the relationships. It reads a driving value of type TimeType from the property
 * at relationshipPath, turns it into a blend weight and hands both to an action. Each pass follows
 * the same order: GetRelationValue resolves the path on the animatable's component,
 * GetEvaluatedBlendValue samples the blend curve at that value, and GetBlend scales the result by
 * Enforcement.value and picks a BlendMethod for blendmode. PlayAnimationPass then feeds the
 * action's curves, and PlayConstraints feeds its base constraints. The path is resolved again on
 * every call, and nothing is cached between passes.
 */
using System;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using Entities.Animation.PropertyAnimatable;
using Entities.Components.Animation;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Relationships
{
    [MessagePackObject]
    public abstract class TypedRelationship<TimeType, CurveType, CollectionType, ConstraintContainerType,
            ConstaintCollectionType, ActionType> : BaseRelationship
        where CurveType : CurveWithTimeDimension<TimeType>
        where CollectionType : TypedCurveCollection<TimeType, CurveType>, new()
        where ConstraintContainerType : TypedConstraintContainer<TimeType, CurveType, CollectionType>, new()
        where ConstaintCollectionType : TypedConstraintCollection<TimeType, CurveType, CollectionType,
            ConstraintContainerType>, new()
        where ActionType : TimeTypedAction<TimeType, CurveType, CollectionType, ConstraintContainerType,
            ConstaintCollectionType>, new()
    {
        /// <summary>
        /// Declared here without a key; each derived class's override carries the "blendratio" key
        /// and a default evaluator.
        /// </summary>
        [IgnoreMember, ExposedProperty("Blend Ratio")]
        public abstract ICurveTypedEvaluater<TimeType, float> blend { get; set; }

        [Key("action"), ExposedProperty("Action")]
        public ActionType action { get; set; } = new ActionType();

        /// <summary>
        /// If the property holds anything other than a TimeType, including null, default(TimeType)
        /// is returned, so passes still run with the default driving value.
        /// </summary>
        internal virtual TimeType GetRelationValue(AnimatableComponent component)
        {
            var path = component.ResolvePath(relationshipPath);
            if (path.targetProperty.GetValue() is TimeType val) return val;
            else return default;
        }

        public override bool RelationshipPathIsValid(AnimatableComponent component)
        {
            var path = component.ResolvePath(relationshipPath);
            var val = path.targetProperty.GetValue();

            if (val is TimeType tt)
            {
                return true;
            }
            else
            {
                // Tests the type argument through its default value, so a float property also
                // counts as valid when the relationship is driven by Time.
                if (default(TimeType) is Time)
                {
                    if (val is Time || val is Single)
                        return true;
                }
            }

            return false;
        }

        internal float GetEvaluatedBlendValue(TimeType time) => blend.Evaluate(time);

        /// <summary>
        /// The curve weight is multiplied by Enforcement. For example, an enforcement of 0.5 and a
        /// curve value of 0.8 give 0.4 to BlendMethod.Get for the current blendmode.
        /// </summary>
        internal BlendMethod GetBlend(float blendvalue) =>
            BlendMethod.Get(blendmode, Enforcement.value * blendvalue);

        internal override void PlayAnimationPass(BaseAnimatableReference animatable)
        {
            var relationshipvalue = GetRelationValue(animatable.target.component);
            var blend = GetBlend(GetEvaluatedBlendValue(relationshipvalue));
            action.PlayCurvesPass(relationshipvalue, blend, animatable);
        }

        internal override void PlayConstraints(BaseAnimatableReference animatable)
        {
            var relationshipvalue = GetRelationValue(animatable.target.component);
            var blend = GetBlend(GetEvaluatedBlendValue(relationshipvalue));
            // The single animatable is wrapped in a one-element array because constraint
            // evaluation takes a set of animatables.
            action.baseConstraints.Evaluate(new[] {animatable}, relationshipvalue, blend);
        }

        /// <summary>
        /// Resetting needs no driving value, so the call goes straight to the action.
        /// </summary>
        internal override void ResetClipPass(BaseAnimatableReference animatable)
        {
            action.ResetClipPass(animatable);
        }
    }
}
