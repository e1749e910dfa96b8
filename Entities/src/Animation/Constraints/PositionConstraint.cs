/*
 * Keeps a transform's world position tied to a source transform's position. Snap measures the
 * current gap between the constrained and source transforms and stores it in positionOffset;
 * Execute resolves both transforms from the animatables span and writes the constrained position
 * back through Run. keepRelative decides the frame of that gap, so it must hold the same value at
 * Snap and at Execute for the snapped pose to be reproduced. Indexed get and set send index 0 to
 * the base class and index 1 to sourceComponent, and Copy gives the clone its own source
 * reference.
 */
using System;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Generics;
using Entities.Components;
using MessagePack;
using Serilog;
using Entities.Abstractions.Helper;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Keeps the constrained position at the source position plus an offset. Reference index 0 is
    /// the constrained component and index 1 is the source.
    /// </summary>
    [MessagePackObject]
    public class PositionConstraint : ComponentConstraint<TransformComponent>
    {
        /// <summary>
        /// The setter is private, so outside this class the reference can only be edited in place
        /// through its path and key; Copy is the one place that replaces it.
        /// </summary>
        [Key("source1")]
        [ExposedProperty("Source", false, false)]
        public ConstraintComponentReference<TransformComponent> sourceComponent { get; private set; } = new ConstraintComponentReference<TransformComponent>();

        /// <summary>
        /// Starts at zero, so an Execute before any Snap puts the constrained transform exactly on
        /// the source position.
        /// </summary>
        [Key("positionOffset")]
        [ExposedProperty("Position Offset", false, false)]
        public System.Numerics.Vector3 positionOffset;

        /// <summary>
        /// Changing this after Snap without snapping again makes Execute read the stored offset in
        /// the other frame.
        /// </summary>
        [Key("keepRelative")]
        [ExposedProperty("Keep Relative", false, false)]
        public bool keepRelative = false;
        
        [IgnoreMember] public override string FriendlyName => "Position";
        [IgnoreMember] private readonly ILogger _logger;

        public PositionConstraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<PositionConstraint>();
        }

        /// <summary>
        /// The index is ignored, so out-of-range indexes also report TransformComponent.
        /// </summary>
        public override Type GetSourceComponentType(int index)
        {
            return typeof(TransformComponent);
        }
        /// <summary>
        /// With a zero offset, Execute pins the constrained position onto the source position in
        /// either keepRelative mode.
        /// </summary>
        public override void Zero()
        {
            positionOffset = System.Numerics.Vector3.Zero;
        }

        
        /// <summary>
        /// Two references, matching the indexes 0 and 1 accepted by the indexed get and set.
        /// </summary>
        [IgnoreMember]
        public override int componentCount => 2;

        /// <summary>
        /// The offset is captured in world space, or in the source's rotated frame when keepRelative
        /// is enabled, so that Execute rotating it by the source rotation reproduces the snapped
        /// position.
        /// </summary>
        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var transform = constrainedComponent.GetReferencedComponent(animatables);
            var targetTransform = sourceComponent.GetReferencedComponent(animatables);
            if (transform == null || targetTransform == null)
            {
                _logger.Verbose("PositionConstraint: Could not find components constrained: " + constrainedComponent.fullPath + "; source: " + sourceComponent.fullPath + " for Constraint.");
                return;
            }
            // Example: source at (1,0,0) and constrained at (3,2,0) store (2,2,0), and an Execute
            // with keepRelative off puts the constrained transform back at (3,2,0).
            positionOffset = transform.position - targetTransform.position;
            // The inverse rotation here cancels the source rotation that Run applies, so an
            // unchanged source gives back the same position.
            if (keepRelative) positionOffset = System.Numerics.Vector3.Transform(positionOffset, System.Numerics.Quaternion.Inverse(targetTransform.rotation));
        }
        
        /// <summary>
        /// Enforcement is not read here, so the position is always set fully when both transforms
        /// resolve.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, bool forceExecute = false)
        {
            var transform = constrainedComponent.GetReferencedComponent(actionObjects);
            var targetTransform = sourceComponent.GetReferencedComponent(actionObjects);
            if (transform == null || targetTransform == null)
            {
                _logger.Verbose("PositionConstraint: Could not find components constrained: " + constrainedComponent.fullPath + "; source: " + sourceComponent.fullPath + " for Constraint.");
                return;
            }
            Run(transform, targetTransform, positionOffset, keepRelative);
        }

        private static void Run(TransformComponent target, TransformComponent source, System.Numerics.Vector3 offset, bool keepRelative)
        {
            // With keepRelative, the offset follows the source's rotation; otherwise it stays
            // world-aligned. The source's scale is ignored either way.
            target.position = source.position + (keepRelative ? System.Numerics.Vector3.Transform(offset, source.rotation) : offset);
        }
        
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return  base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    sourceComponent.componentPath = componentpath;
                    sourceComponent.animatableKey = animatablekey;
                    return true;
                default:
                    // Unknown indexes change no reference.
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }
        
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = sourceComponent.componentPath;
                    animatablekey = sourceComponent.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    // Out-of-range indexes give null outputs here, not empty strings.
                    componentpath = null;
                    animatablekey = null;
                    return false;
            }
        }
        
        public override BaseConstraint Copy()
        {
            var t = (PositionConstraint)base.Copy();
            // Without this, the clone's source reference would be the original's, and editing one
            // would retarget both.
            t.sourceComponent = (ConstraintComponentReference<TransformComponent>)sourceComponent.Copy();
            return t;
        }
    }
}
