/*
 * Drives a target transform's rotation from a source transform: each Execute sets the target
 * rotation to the source rotation multiplied by an offset quaternion. The offset comes from the
 * offsetSource sensor's calibrationOffset whenever that reference resolves. Otherwise it comes
 * from the stored Euler rotationOffset, which Snap captures from the current poses and Zero
 * clears. The three references are addressed by index: 0 is the constrained target handled by the
 * base class, 1 is the source and 2 is the offset sensor.
 */
using System;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components;
using Entities.Abstractions.Helper;
using System.Numerics;
using Serilog;
using MessagePack;
using Entities.Components.LiveInput;
using EntityMathematics.Extensions;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public class RotationConstraint : ComponentConstraint<TransformComponent>
    {
        [IgnoreMember]
        private readonly ILogger _logger;
        [IgnoreMember]
        public override string FriendlyName => "Rotation";
        /// <summary>
        /// Reference slot 1 holds the transform whose rotation is followed, and its path and key
        /// are assigned through SetComponentReference.
        /// </summary>
        [Key("source1")]
        [ExposedProperty("Source", active: false)]        
        public ConstraintComponentReference<TransformComponent> sourceComponent { get;protected set; } = new ConstraintComponentReference<TransformComponent>();

        /// <summary>
        /// Reference slot 2 holds an optional sensor; when it resolves in Execute, its
        /// calibrationOffset overrides rotationOffset.
        /// </summary>
        [Key("offsetSource")]
        [ExposedProperty("Offset Source", active: false)]
        public ConstraintComponentReference<MCUSensorComponent> offsetSource { get;protected set; } = new ConstraintComponentReference<MCUSensorComponent>();

        /// <summary>
        /// Kept as Euler angles and converted with Euler() on every Execute that has no resolved
        /// offsetSource.
        /// </summary>
        [Key("rotationOffset")]
        [ExposedProperty("Rotation Offset", active: false)]
        public Vector3 rotationOffset;//euler

        public RotationConstraint()
        {
            _logger = Logger.GetLogger<RotationConstraint>();
        }
        /// <summary>
        /// Returns the same type for every index, including indexes outside 0 to 2.
        /// </summary>
        public override Type GetSourceComponentType(int index)
        {
            return typeof(TransformComponent);
        }

        /// <summary>
        /// Matches the slots 0 to 2 that SetComponentReference and GetComponentReference accept.
        /// </summary>
        [IgnoreMember]
        public override int componentCount => 3;

        /// <summary>
        /// Clears only the stored offset, so an offsetSource that resolves still supplies its own
        /// offset in Execute.
        /// </summary>
        public override void Zero()
        {
            rotationOffset = Vector3.Zero;
        }

        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            // Snap ignores offsetSource and leaves rotationOffset unchanged if either transform
            // fails to resolve.
            TransformComponent target = constrainedComponent.GetReferencedComponent(animatables);
            TransformComponent source = sourceComponent.GetReferencedComponent(animatables);

            if (target != null && source != null) {
                // Captures the current relative rotation so Execute reproduces today's pose:
                // target = source * offset gives offset = inverse(source) * target as written
                // here, then stored as Euler angles.
                var quaternion = source.rotation.Invert() * target.rotation;
                rotationOffset = quaternion.ToEuler();
            }
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, bool forceExecute = false)
        {
            TransformComponent target = constrainedComponent.GetReferencedComponent(actionObjects);
            TransformComponent source = sourceComponent.GetReferencedComponent(actionObjects);
            MCUSensorComponent offsetSourceComponent = offsetSource.GetReferencedComponent(actionObjects);
            // A missing target or source is logged at Verbose level and the target keeps its
            // rotation. A missing offsetSource is not an error; it only switches which offset is
            // used.
            if (target == null || source == null) {
                _logger.Verbose($"RotationConstraint: Could not find components constrained: " +
                    $"{constrainedComponent.fullPath}; source: {sourceComponent.fullPath} for Constraint.");
            } else {
                Run(target, source, (offsetSourceComponent != null) ?
                    offsetSourceComponent.calibrationOffset.Euler() :
                    rotationOffset.Euler());
            }
        }

        /// <summary>
        /// The product is source then offset, the counterpart of inverse(source) * target in Snap.
        /// Quaternion products don't commute, so swapping the operands would give a different pose.
        /// </summary>
        private static void Run(TransformComponent target, TransformComponent source, Quaternion offset)
        {
            target.rotation = source.rotation * offset;
        }

        /// <summary>
        /// Index 0 goes to the base class. Any index other than 0, 1 or 2 is logged at Information
        /// level and returns false without changing anything.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey) {
            switch (index) {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    sourceComponent.componentPath = componentpath;
                    sourceComponent.animatableKey = animatablekey;
                    return true;
                case 2:
                    offsetSource.componentPath = componentpath;
                    offsetSource.animatableKey = animatablekey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }
        /// <summary>
        /// Mirrors SetComponentReference; on an invalid index both out values are null and the
        /// result is false.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey) {
            switch (index) {
                case 0: return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = sourceComponent.componentPath;
                    animatablekey = sourceComponent.animatableKey;
                    return true;
                case 2:
                    componentpath = offsetSource.componentPath;
                    animatablekey = offsetSource.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    componentpath = null;
                    animatablekey = null;
                    return false;
            }
        }

        /// <summary>
        /// After the base copy, both reference properties are replaced with the results of their
        /// own Copy calls, cast back to their generic types; the protected setters allow this
        /// assignment.
        /// </summary>
        public override BaseConstraint Copy()
        {
            RotationConstraint copy = (RotationConstraint)base.Copy();
            copy.sourceComponent = (ConstraintComponentReference<TransformComponent>)sourceComponent.Copy();
            copy.offsetSource = (ConstraintComponentReference<MCUSensorComponent>)offsetSource.Copy();
            return copy;
        }
    }
}
