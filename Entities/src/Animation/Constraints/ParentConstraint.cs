/*
 * Makes a constrained transform follow a source transform as if parented to it, keeping stored
 * position, rotation and scale offsets relative to the source. Snap captures those offsets from
 * the current pose of both transforms. Execute resolves both transforms through the animatables
 * span and hands them to Run, which blends position, rotation and local scale toward the offset
 * pose by the enforcement weight. Index 0 addresses the constrained component held by the base
 * class, and index 1 the source reference owned here.
 */
using System;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Generics;
using Entities.Components;
using MessagePack;
using Serilog;
using Entities.Abstractions.Helper;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class ParentConstraint : ComponentConstraint<TransformComponent>
    {
        /// <summary>
        /// The setter is private, so only this class, including Copy, can replace the reference
        /// object.
        /// </summary>
        [Key("source1")]
        [ExposedProperty("Source", false, false)]
        public ConstraintComponentReference<TransformComponent> sourceComponent { get; private set; } = new ConstraintComponentReference<TransformComponent>();

        [Key("positionOffset")]
        [ExposedProperty("Position Offset", false, false)]
        public System.Numerics.Vector3 positionOffset;

        [Key("rotationOffset")]
        [ExposedProperty("Rotation Offset", false, false)]
        public System.Numerics.Vector3 rotationOffset;

        /// <summary>
        /// Defaults to one on each axis, which asks for the same world scale as the source.
        /// </summary>
        [Key("scaleOffset")]
        [ExposedProperty("Scale Offset", false, false)]
        public System.Numerics.Vector3 scaleOffset = System.Numerics.Vector3.One;

        [Key("usePositionOffset")]
        [ExposedProperty("Use Position", false, false)]
        public bool usePosition = true;
        
        [Key("useRotationOffset")]
        [ExposedProperty("Use Rotation", false, false)]
        public bool useRotation = true;
        
        [Key("useScaleOffset")]
        [ExposedProperty("Use Scale", false, false)]
        public bool useScale = true;
        
        [IgnoreMember] public override string FriendlyName => "Parent";
        [IgnoreMember] private readonly ILogger _logger;

        public ParentConstraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<ParentConstraint>();
        }

        /// <summary>
        /// The two-argument overload sets only the source, not the constrained component.
        /// </summary>
        public override void SetComponentReference(string componentpath, string animatablekey)
        {
            sourceComponent.componentPath = componentpath;
            sourceComponent.animatableKey = animatablekey;
        }
        
        public override Type GetSourceComponentType(int index)
        {
            return typeof(TransformComponent);
        }
        /// <summary>
        /// Only the position offset is cleared; the rotation and scale offsets keep their values.
        /// </summary>
        public override void Zero()
        {
            positionOffset = System.Numerics.Vector3.Zero;
        }
        
        [IgnoreMember]
        public override int componentCount => 2;
        
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    sourceComponent.componentPath = componentpath;
                    sourceComponent.animatableKey = animatablekey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var transform = constrainedComponent.GetReferencedComponent(animatables);
            var targetTransform = sourceComponent.GetReferencedComponent(animatables);
            if (transform == null || targetTransform == null)
            {
                _logger.Verbose("ParentConstraint: Could not find components constrained: " + constrainedComponent.fullPath + "; source: " + sourceComponent.fullPath + " for Constraint.");
                return;
            }
            // The offsets are measured so that Execute at enforcement 1 reproduces the current
            // pose. Position is taken in the source's local space, rotation as the
            // source-to-constrained difference stored as Euler angles, and scale as a per-axis
            // ratio. For example, constrained lossy scale (1,1,1) under source (2,2,2) gives
            // (0.5,0.5,0.5).
            positionOffset = targetTransform.InverseTransformPoint(transform.position);
            rotationOffset = (targetTransform.rotation.Invert() * transform.rotation).ToEuler();
            scaleOffset = divVector(transform.lossyScale, targetTransform.lossyScale);
        }
        
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, bool forceExecute = false)
        {            
            // Zero enforcement skips the lookup entirely; any other value becomes the blend factor
            // in Run.
            if (enforcement == 0) return;
            
            var transform = constrainedComponent.GetReferencedComponent(actionObjects);
            var targetTransform = sourceComponent.GetReferencedComponent(actionObjects);
            if (transform == null || targetTransform == null)
            {
                _logger.Verbose("PositionConstraint: Could not find components constrained: " + constrainedComponent.fullPath + "; source: " + sourceComponent.fullPath + " for Constraint.");
                return;
            }
            // The constrained transform is passed as Run's target, and the transform read through
            // sourceComponent as Run's source. The stored Euler offset is turned back into a
            // quaternion here.
            Run(enforcement, transform, targetTransform, positionOffset, rotationOffset.Euler(), scaleOffset, usePosition, useRotation, useScale);
            
        }

        static System.Numerics.Vector3 divVector(System.Numerics.Vector3 A, System.Numerics.Vector3 B)
        {
            // Division is per component; a zero component in B gives infinity or NaN under float
            // rules.
            return new System.Numerics.Vector3(A.X / B.X, A.Y / B.Y, A.Z / B.Z);
        }

        private static void Run(float blend, TransformComponent target, TransformComponent source, System.Numerics.Vector3 positionoffset, System.Numerics.Quaternion rotationoffset, System.Numerics.Vector3 scaleoffset, bool doPosition, bool doRotation, bool doScale)
        {
            if (doPosition)
            {
                // The local offset goes straight through the source transform, which already
                // applies the source scale.
                var targetpositionoffset =
                    positionoffset;
                var endPos =
                    source.TransformPoint(targetpositionoffset);
                // A blend of 0.5 moves the position halfway from where it is toward the offset
                // point.
                target.position = System.Numerics.Vector3.Lerp(target.position, endPos, blend);
            }
            
            if (doRotation)
            {
                var endRot = source.rotation * rotationoffset;
                // Quaternion.Lerp blends and then normalizes rather than moving along the arc.
                target.rotation = System.Numerics.Quaternion.Lerp(target.rotation, endRot, blend);
            }
            
            if (doScale)
            {
                var A = target.lossyScale;
                var B = source.lossyScale;
                // Computes the target world scale as the source scale times offset. Dividing by
                // the current world scale gives the factor to apply to localScale.
                var TRS = B * scaleoffset;
                // For example, target lossy scale (2,2,2) and local scale (1,1,1) under source
                // (4,4,4) with offset (1,1,1) give TRS (4,4,4) and a new local scale of 1*4/2 = 2.
                // With offset (0.5,0.5,0.5), TRS equals A and the local scale stays 1.
                var newWorldScale = target.localScale * divVector(TRS,A);
                target.localScale = System.Numerics.Vector3.Lerp(target.localScale, newWorldScale, blend);
            }
        }
        
        public override BaseConstraint Copy()
        {
            var t = (ParentConstraint)base.Copy();
            // The copy receives its own copy of the source reference, independent of this
            // instance's.
            t.sourceComponent = (ConstraintComponentReference<TransformComponent>)sourceComponent.Copy();
            return t;
        }
    }
}
