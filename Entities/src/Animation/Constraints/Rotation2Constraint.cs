/*
 * Sets a transform's rotation to a weighted blend of two source rotations, each carrying its own
 * offset. Snap records both offsets as Euler angles from the current pose; Execute resolves the
 * constrained transform, both sources and two optional sensors, swaps in a sensor's
 * calibrationOffset where one resolves, and hands two quaternions to Run for the blend. All three
 * transforms are required at Execute, but neither sensor is. Source 1, its offset and its sensor
 * come from RotationConstraint; this class adds the second set, and Copy duplicates the two added
 * references.
 */
using System;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Generics;
using Entities.Components;
using Entities.Components.LiveInput;
using MessagePack;
using Serilog;
using Entities.Abstractions.Helper;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Blends two source rotations by lerpAmount, each with its own offset. Indices 0 to 2 come
    /// from the base, 3 is the second source and 4 is the second offset sensor.
    /// </summary>
    [MessagePackObject]
    public class Rotation2Constraint : RotationConstraint
    {
        /// <summary>
        /// Required at both Snap and Execute; if it does not resolve, neither one changes anything.
        /// </summary>
        [Key("source2")]
        [ExposedProperty("Source 2", false, false)]
        public ConstraintComponentReference<TransformComponent> sourceComponent2 { get; protected set; } = new ConstraintComponentReference<TransformComponent>();

        /// <summary>
        /// Used only when offsetSource2 does not resolve; it is turned back into a quaternion with
        /// Euler() on every Execute.
        /// </summary>
        [Key("rotationOffset2")]
        [ExposedProperty("Rotation Offset 2", false, false)]
        public System.Numerics.Vector3 rotationOffset2;

        /// <summary>
        /// Optional; when it resolves, its calibrationOffset is used instead of rotationOffset2 and
        /// the snapped value is ignored.
        /// </summary>
        [Key("offsetSource2")]
        [ExposedProperty("Offset Source 2", false, false)]
        public ConstraintComponentReference<MCUSensorComponent> offsetSource2 { get; protected set; } = new ConstraintComponentReference<MCUSensorComponent>();

        /// <summary>
        /// The default 0.5 gives an even blend; for example, an identity source 1 and a source 2
        /// turned 90° about Z, both with zero offsets, give a rotation of 45° about Z.
        /// </summary>
        [Key("LerpAmount")]
        [ExposedProperty("Lerp Amount", false, false)]
        public float lerpAmount = 0.5f;
        
        [IgnoreMember] public override string FriendlyName => "Rotation 2 Constraint";
        [IgnoreMember] private readonly ILogger _logger;

        /// <summary>
        /// Five references, matching indexes 0 to 4 of the indexed get and set.
        /// </summary>
        [IgnoreMember] public override int componentCount => 5;

        public override Type GetSourceComponentType(int index)
        {
            // The same type is reported for every index, including index 4, whose reference holds
            // an MCUSensorComponent.
            return typeof(TransformComponent);
        }

        public Rotation2Constraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<Rotation2Constraint>();
        }

        /// <summary>
        /// Snap does not read the sensors, so it refreshes only the stored Euler offsets.
        /// </summary>
        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var transform = constrainedComponent.GetReferencedComponent(animatables);
            var targetTransform = sourceComponent.GetReferencedComponent(animatables);
            var targetTransform2 = sourceComponent2.GetReferencedComponent(animatables);
            // If any of the three transforms is missing, Snap returns without logging and keeps
            // the previous offsets.
            if (transform != null && targetTransform != null && targetTransform2 != null)
            {
                // Each offset is taken as the inverse of its source rotation times the
                // constrained rotation. Execute applies it on the right of that source,
                // so both blended terms reproduce the current rotation.
                var offsetrotation = targetTransform.rotation.Invert() * transform.rotation;
                rotationOffset = offsetrotation.ToEuler();
                var offsetrotation2 = targetTransform2.rotation.Invert() * transform.rotation;
                rotationOffset2 = offsetrotation2.ToEuler();
            }
        }
        
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, bool forceExecute = false)
        {
            var transform = constrainedComponent.GetReferencedComponent(actionObjects);
            var targetTransform = sourceComponent.GetReferencedComponent(actionObjects);
            var targetTransform2 = sourceComponent2.GetReferencedComponent(actionObjects);
            // Both sensors are resolved before the null check, and a missing sensor is not treated
            // as an error.
            var offset = offsetSource.GetReferencedComponent(actionObjects);
            var offset2 = offsetSource2.GetReferencedComponent(actionObjects);
            // The sensors are left out of this check, so a missing sensor only means the stored
            // offset is used.
            if (transform == null || targetTransform == null || targetTransform2 == null)
            {
                _logger.Verbose("Rotation2Constraint: Could not find components transform: " + constrainedComponent.fullPath + "; sourceTransform1: " + sourceComponent.fullPath + "; sourceTransform2: " + sourceComponent2.fullPath + " for Constraint.");
                return;
            }
            
            // When a sensor resolves, its calibrationOffset replaces the stored Euler offset for
            // that source.
            Run(transform, targetTransform, targetTransform2, (offset != null ? offset.calibrationOffset : rotationOffset).Euler(), (offset2 != null ? offset2.calibrationOffset : rotationOffset2).Euler());
        }

        private void Run(TransformComponent target, TransformComponent sourceTransform1, TransformComponent sourceTransform2, System.Numerics.Quaternion offset, System.Numerics.Quaternion offset2)
        {
            // Slerp on the two offset rotations. A lerpAmount of 0 follows source 1, and 1 follows
            // source 2.
            target.rotation = System.Numerics.Quaternion.Slerp(
                sourceTransform1.rotation * offset,
                sourceTransform2.rotation * offset2,
                lerpAmount);
        }
        
        /// <summary>
        /// Indexes 0 to 2 are handled by RotationConstraint; the second source and its sensor
        /// follow at 3 and 4.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                case 1:
                case 2:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 3:
                    sourceComponent2.componentPath = componentpath;
                    sourceComponent2.animatableKey = animatablekey;
                    return true;
                case 4:
                    offsetSource2.componentPath = componentpath;
                    offsetSource2.animatableKey = animatablekey;
                    return true;
                default:
                    // Unknown indexes change no reference.
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }
        
        public override bool GetComponentReference(int index, out string path, out string key)
        {
            switch (index)
            {
                case 0:
                case 1:
                case 2:
                    return base.GetComponentReference(index, out path, out key);
                case 3:
                    path = sourceComponent2.componentPath;
                    key = sourceComponent2.animatableKey;
                    return true;
                case 4:
                    path = offsetSource2.componentPath;
                    key = offsetSource2.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    // Out-of-range indexes give null outputs.
                    path = null;
                    key = null;
                    return false;
            }
        }

        
        public override BaseConstraint Copy()
        {
            var t = base.Copy() as Rotation2Constraint;
            // Each added reference is copied so the clone's second source and sensor can be
            // retargeted without touching the original.
            t.sourceComponent2 = (ConstraintComponentReference < TransformComponent > ) sourceComponent2.Copy();
            t.offsetSource2 = (ConstraintComponentReference<MCUSensorComponent>)offsetSource2.Copy();
            return t;
        }
    }
}
