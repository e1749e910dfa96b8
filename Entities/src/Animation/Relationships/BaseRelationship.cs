using Entities.Animation.CustomProperties;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Relationships
{
    /// <summary>
    /// A settable dependency of one entity on another, In this dependency, another entity determines the value of a specific property.
    /// Determining the fcurves that transform the dependant and the means of blending them is the job of its derived classes.
    /// In Essence, a take of animation can allow this dependency and override the extent to which this entity is determined by its referant.
    /// </summary>
    [Union(0, typeof(FloatRelationship))]
    [Union(1, typeof(SpatialRelationship))]
    [Union(2, typeof(RotationalRelationship))]
    [MessagePackObject]
    public abstract class BaseRelationship
    {
        /// <summary>
        /// A path on some other entity in the world with which the dependant's value is dependent on.
        /// </summary>
        [Key("path"), ExposedProperty("Path")]
        public string relationshipPath;

        /// <summary>
        /// The amount of the dependant's value one should expect to come from this dependency.
        /// </summary>
        [Key("enforcement"), ExposedProperty("Enforcement")]
        public FloatCustomProperty Enforcement { get; set; } = new FloatCustomProperty
            {name = "enforcement", value = 1f};

        /// <summary>
        /// The means of combining this dependency over the existing value of its dependant.
        /// </summary>
        [Key("blendmode"), ExposedProperty("Blend mode")]
        public BlendMode blendmode = BlendMode.Additive;

        /// <summary>
        /// Returns whether the <see cref="relationshipPath"/> points or can point to a valid entity in the world.
        /// </summary>
        /// <returns></returns>
        public abstract bool RelationshipPathIsValid(AnimatableComponent component);


        /// <summary>
        /// Plays the action's curves using the driving entity's current value as its time.
        /// </summary>
        internal abstract void PlayAnimationPass(BaseAnimatableReference animatable);

        /// <summary>
        /// Evaluates the action's base constraints at the driving value.
        /// </summary>
        internal abstract void PlayConstraints(BaseAnimatableReference animatable);

        /// <summary>
        /// Resets whatever the action's curve pass applied to the animatable.
        /// </summary>
        internal abstract void ResetClipPass(BaseAnimatableReference component);
    }
}
