/*
 * Drives a VisionLandmarksComponent from a VisionInputComponent's tracked data each time the
 * constraint executes. Execute resolves both components from the animatables, then either only
 * draws lines in free-movement mode or passes them to the static Run. Run copies the landmark
 * positions, global hip and head rotation onto the target. Run uses only its arguments, so it can
 * also be called directly with any source and target.
 */
using System;
using System.Numerics;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.Persistence;
using MessagePack;
using Serilog;
using DataAttribute = EntityTypes.ExposedDetails.Attributes.ExposedPropertyAttribute;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class VisionLandmarksConstraint : ComponentConstraint<VisionLandmarksComponent>
    {
        /// <summary>
        /// The vision source is serialized under the key "visionLandmarks". If it resolves to
        /// nothing, Execute returns before any drawing or applying happens.
        /// </summary>
        [Key("visionLandmarks")]
        [DataAttribute(name: "VisionLandmarks")]
        public ConstraintComponentReference<VisionInputComponent> visionSource {
            get; set;
        } = new ConstraintComponentReference<VisionInputComponent>();

        /// <summary>
        /// Marked IgnoreMember, so MessagePack does not store it. It is exposed for editing but
        /// comes back false after deserialization, as does freeMovement.
        /// </summary>
        [IgnoreMember]
        [DataAttribute(name: "Debug Draw")]
        public bool debugDraw = false;

        [IgnoreMember]
        [DataAttribute(name: "Free Movement")]
        public bool freeMovement = false;


        [IgnoreMember]
        private readonly ILogger _logger;

        [IgnoreMember]
        public override int componentCount => 2;

        [IgnoreMember]
        public override string FriendlyName => "VisionLandmarks";

        public VisionLandmarksConstraint()
        {
            _logger = Logger.GetLogger<VisionLandmarksConstraint>();
        }

        /// <summary>
        /// Quits when either the target or the vision source can't be resolved from the
        /// animatables.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            var visionLandmarksComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (visionLandmarksComponent == null) return;

            var visionSrc = visionSource.GetReferencedComponent(animatables);
            if (visionSrc == null) return;

            // Free movement skips Run, so no landmarks, hip or head rotation are applied this
            // frame. The source must still resolve before this branch is reached.
            if (freeMovement)
            {
                visionLandmarksComponent.DrawLines();
                return;
            }

            Run(visionSrc, visionLandmarksComponent, debugDraw);
        }

        /// <summary>
        /// Applies the landmarks, then the hip position, then the head rotation, all from the same
        /// vision source.
        /// </summary>
        public static void Run(VisionInputComponent src, VisionLandmarksComponent visionLandmarksComponent, bool debugDraw)
        {
            visionLandmarksComponent.ApplyLandMarksPositions(src.landmarks);
            visionLandmarksComponent.ApplyHipPosition(src.global_hip);
            visionLandmarksComponent.ApplyHeadRotation(src.headRotation);

            if (debugDraw)
            {
                // Larger discs mark feet the tracker reports as in contact with the ground.
                EntitiesGizmo.DrawDisc("leftfoot", visionLandmarksComponent.left_ankle, src.left_foot_contact ? 0.15f : 0.07f, Quaternion.Identity, (Vector4)EntityTypes.Color.Color.blue);
                EntitiesGizmo.DrawDisc("rightfoot", visionLandmarksComponent.right_ankle, src.right_foot_contact ? 0.15f : 0.07f, Quaternion.Identity, (Vector4)EntityTypes.Color.Color.green);
            }
        }
    }
}
