/*
 * Forwards three passes to every relationship in list order: animation playback, constraint
 * playback and clip-pass reset. Each relationship receives a reference to this entity's
 * AnimatableComponent.
 */
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Animation.Relationships;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.Animation
{
    public class RelationshipsComponent : EntityComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Relationships";
        [Key("relationships")]
        [ExposedProperty("Relationships")]
        public readonly EventList<BaseRelationship> relationships = new EventList<BaseRelationship>();

        /// <summary>
        /// Evaluated on every access, so each loop iteration builds a new reference under the fixed
        /// name "*MainTarget*".
        /// </summary>
        [IgnoreMember]
        private AnimatableReference animatable => new AnimatableReference("*MainTarget*", entity.GetComponent<AnimatableComponent>());

        public void PlaybackAnimationPass()
        {
            foreach(var r in relationships)
            {
                r.PlayAnimationPass(animatable);
            }
        }

        public void PlayConstraints()
        {
            foreach (var r in relationships)
            {
                r.PlayConstraints(animatable);
            }
        }

        /// <summary>
        /// Calls ResetClipPass on each relationship.
        /// </summary>
        internal void ResetDriversAndConstraints()
        {
            foreach (var r in relationships)
            {
                r.ResetClipPass(animatable);
            }
        }
    }
}
