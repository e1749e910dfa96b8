/*
 * Copies a driven tracker's world position and rotation onto the humanoid bone it is attached to,
 * reached through the constrained component's humanoidComponent.
 */
using Entities.Components;
using Entities.Components.Animation;
using EntityTypes.Animation;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class RootTrackerConstraint : ComponentConstraint<NewtonComponent>
    {
        [ExposedProperty("Tracker Source", false, false)]
        [Key("trackerSource")]
        public ConstraintComponentReference<TrackerComponent> trackerSource { get; set; } = new ConstraintComponentReference<TrackerComponent>();

        [IgnoreMember] public override string FriendlyName => "";

        [IgnoreMember]
        public override int componentCount => 1;
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            // The null-conditional yields null when the constrained component cannot be resolved,
            // so the check below covers both cases.
            var mappablecharacter = constrainedComponent.GetReferencedComponent(animatables)?.humanoidComponent;
            var tracker = trackerSource.GetReferencedComponent(animatables);
            if (mappablecharacter != null && tracker != null)
            {
                // This applies only when the tracker is marked driven and its bone is not the
                // value -1. Clearing IsDriven afterwards means each driven update is applied once,
                // until the flag is set again.
                if (tracker.IsDriven && tracker.AttachmentBone != ((HumanBodyBone)(-1)))
                {
                    mappablecharacter.GetBoneEntity(tracker.AttachmentBone).transform.SetWorldPosition(tracker.Position);
                    mappablecharacter.GetBoneEntity(tracker.AttachmentBone).transform.SetWorldRotation(tracker.Rotation);
                    tracker.IsDriven = false;
                }
            }

        }
    }
}
