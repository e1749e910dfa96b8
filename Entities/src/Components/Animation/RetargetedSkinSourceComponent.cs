/*
 * Holds a reference to the AnimatableComponent that retargeting reads from, and lets
 * synchronization set it. TotalPath combines the entity path with this component's guid so the
 * change can be addressed.
 */
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Synchronization;
using MessagePack;

namespace Entities.Components.Animation
{
    [MessagePackObject]
    public class RetargetedSkinSourceComponent : DependableEntityComponent, ISynchronizedMemberPathSegment
    {
        public const string SET_TARGET = "set-target";
        /// <summary>
        /// The only setter of target's component, and it is applied under the "set-target"
        /// operation name.
        /// </summary>
        [Syncable(SET_TARGET)]
        public void SetTarget(AnimatableComponent targetComponent)
        {
            target.component = targetComponent;
        }

        [IgnoreMember]
        public override string FriendlyName => "Custom Retargeting Source";

        /// <summary>
        /// The reference object stays the same, and only the component it points to is replaced.
        /// </summary>
        [Key("target-ref")]
        public ComponentReference<AnimatableComponent> target { get; private set; } = new ComponentReference<AnimatableComponent>();
        [IgnoreMember]
        public string PathSegment => guid.ToString();
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
    }
}
