/*
 * Copies joint poses from a skeletal live-input component onto a humanoid's bones on each Execute,
 * and marks the humanoid's body layer active while this succeeds. Run maps each frame joint id to
 * a humanoid bone through the source's bone map and writes local position and rotation. _status
 * keeps the outcome of the last call, and DeExecute turns the body layer off.
 */
using Entities.Components.LiveInput;
using Entities.Components;
using EntityTypes.Animation;
using EntityTypes.ExposedDetails.Attributes;
using System;
using MessagePack;
using Serilog;
using Entities.Abstractions.Helper;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class SkeletalLiveInputConstraint : ComponentConstraint<HumanoidComponent> {
        /// <summary>
        /// Every code other than OK means the humanoid's bones were not touched in that call.
        /// </summary>
        public enum Status : int { OK, HUMANOID_NOT_FOUND, SKELETAL_COMPONENT_NOT_FOUND, BONE_MAP_IS_EMPTY, DYNAMIC_FRAME_IS_EMPTY }


        [Key("skeletalSource")]
        [ExposedProperty("Skeletal Source", false)]
        public ConstraintComponentReference<SkeletalLiveInputComponent> skeletalSource { get; set; } = new ConstraintComponentReference<SkeletalLiveInputComponent>();

        [IgnoreMember]
        public override string FriendlyName => "Skeletal Live Input Constraint";

        [IgnoreMember]
        [ExposedProperty("Status", false)]
        private Status _status = Status.OK;

        [IgnoreMember]
        public override int componentCount => 2;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false) {
            var humanoidComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (humanoidComponent == null) { _status = Status.HUMANOID_NOT_FOUND; return; }

            var skeletalComponent = skeletalSource.GetReferencedComponent(animatables);
            if (skeletalComponent == null) {
                _status = Status.SKELETAL_COMPONENT_NOT_FOUND;
                return;
            }

            // Reset before Run so an earlier failure doesn't linger; Run may downgrade it. A
            // failed call leaves IsBodyLayerActive as it was.
            _status = Status.OK;
            Run(skeletalComponent, humanoidComponent);
            if (_status == Status.OK) humanoidComponent.IsBodyLayerActive = true;
        }

        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            base.DeExecute(animatables);
            var humanoidComponent = constrainedComponent.GetReferencedComponent(animatables);
            // Only the flag is cleared; the bones keep the last pose Run wrote.
            if (humanoidComponent != null) humanoidComponent.IsBodyLayerActive = false;
        }

        private void Run(SkeletalLiveInputComponent src, HumanoidComponent humanoid) {
            var boneMap = src.boneMap;
            var frame = src.dynamicFrame.component;

            if (boneMap == null) { _status = Status.BONE_MAP_IS_EMPTY;
                return; }
            if (frame == null) { _status = Status.DYNAMIC_FRAME_IS_EMPTY;
                return; }

            // Joints with no mapping, or whose bone has no entity with a transform, are skipped
            // without changing the status; an empty joints array still ends as OK.
            for (int i = 0; i < frame.joints.Length; i++) {
                var frame_joint = frame.joints[i];
                if (boneMap.GetHumanBodyBone(frame_joint.id, out HumanBodyBone bone)
                    && humanoid.GetBoneEntity(bone)?.transform is TransformComponent transform) {
                    // Written as local values, replacing the bone's current position and rotation
                    // outright.
                    transform.SetLocalPosition(frame_joint.position);
                    transform.SetLocalRotation(frame_joint.rotation);
                }
            }
        }
    }
}
