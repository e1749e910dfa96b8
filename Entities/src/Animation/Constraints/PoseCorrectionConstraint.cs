/*
 * Corrects a transform's local rotation by multiplying it with a correction looked up from a curve
 * of rotation keys. Each key is placed at a wrong local pose and holds the delta to the right one.
 * Execute resolves the constrained transform, draws the keys when Debug is set, and calls the
 * static Run. PoseKey and GenerateLocalPoses build keys from wrong and correct rotations in parent
 * space. When DoNotAffectChildren is set, Run saves each child's world rotation before the
 * correction and writes it back afterwards.
 */
using Entities.Animation.Curves.RotationalCurves.RadialInterpolationCurve;
using Entities.Animation.Keys.RotationalKeys;
using Entities.Abstractions.Helper;
using Entities.Animation.Curves.RotationalCurves;
using Entities.Animation.Curves.Collection;
using System;
using Entities.Components;
using Entities.Components.Physics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Constraints
{
    public class PoseCorrectionConstraint : ComponentConstraint<TransformComponent>
    {
        /// <summary>
        /// ClearPoses empties this curve, and OffsetCount reports its key count.
        /// </summary>
        [Key("poseCurve")]
        public RadialInterpolationRotationalQuaternionCurve offsetCurve = new RadialInterpolationRotationalQuaternionCurve();

        [Key("DontAffectChildren")]
        [ExposedProperty("Don't Affect Children", false, false)]
        public bool DoNotAffectChildren = true;
        
        [IgnoreMember]
        public override string FriendlyName => "Pose Correction";

        [IgnoreMember]
        public override int componentCount => 1;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            var transform = constrainedComponent.GetReferencedComponent(animatables);
            if (transform != null)
            {
                if (Debug)
                {
                    DrawKeys(transform);
                }
                Run(transform, offsetCurve, DoNotAffectChildren, enforcement);
            }
        }

        [IgnoreMember] 
        [ExposedProperty("Pose Count", false, false)]
        public int OffsetCount => offsetCurve.keyCount;
        
        /// <summary>
        /// Not serialized, so it reads false on a freshly loaded instance.
        /// </summary>
        [IgnoreMember] 
        [ExposedProperty("DEBUG", false, false)]
        public bool Debug;

        public static void Run(TransformComponent transform, RadialInterpolationRotationalQuaternionCurve poseCurve, bool DoNotAffectChildren, float blend = 1f)
        {
            // A null transform or curve makes the call do nothing.
            if (transform == null || poseCurve == null) return;
            if (DoNotAffectChildren)
            {
                // Child world rotations are captured before the parent changes, so the second loop
                // can put each child back to the same world rotation.
                var children = new System.Numerics.Quaternion[transform.childCount]; 
                for (int i = 0; i < children.Length; i++)
                {
                    children[i] = transform.GetChild(i).rotation; //Save child rotations
                }
                
                // The correction is applied on the right of the current local rotation, matching
                // PoseKey, whose value is Inverse(wrong) * correct.
                transform.localRotation = transform.localRotation * poseCurve.Evaluate(transform.localRotation);
                
                for (int i = 0; i < children.Length; i++) //Restore child rotations
                {
                    transform.GetChild(i).rotation = children[i];
                }
            }
            else
            {
                transform.localRotation = transform.localRotation * poseCurve.Evaluate(transform.localRotation);
            }
        }

        public override void Snap(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            base.Snap(animatables);
        }

        public static RotationalQuaternionKey PoseKey(System.Numerics.Quaternion wrongPoseLocalSpace, System.Numerics.Quaternion correctPoseLocalSpace)
        {
            var TargetKey = wrongPoseLocalSpace;
            // Since wrong * value = correct, Run turns the wrong pose into the correct one when
            // the curve yields this key's value at exactly the wrong pose.
            var value = System.Numerics.Quaternion.Inverse(wrongPoseLocalSpace) * correctPoseLocalSpace;
            return new RotationalQuaternionKey(TargetKey, value);
        }

        /// <summary>
        /// Generates a local pose key given wrong and correct local rotations 
        /// </summary>
        /// <param name="parentRotation">Parent Local/Global Rotation</param>
        /// <param name="currentRotation">Current Local/Global Rotation</param>
        /// <param name="TargetRotation">Target Local/Global Rotation</param>
        /// <param name="localWrong">Rotation in local space</param>
        /// <param name="localCorrect">Rotation in local space</param>
        public static void GenerateLocalPoses(System.Numerics.Quaternion parentRotation, System.Numerics.Quaternion currentRotation, System.Numerics.Quaternion TargetRotation, out System.Numerics.Quaternion localWrong, out System.Numerics.Quaternion localCorrect)
        {
            // Both rotations are moved into the parent's frame with the same inverse, so the pair
            // can feed PoseKey as local poses.
            var InverseParentRotation = System.Numerics.Quaternion.Inverse(parentRotation);
            localWrong = InverseParentRotation * currentRotation; 
            localCorrect = InverseParentRotation * TargetRotation; 
        }

        public void ClearPoses()
        {
            offsetCurve.ClearKeys();
        }
        
        public void DrawKeys(TransformComponent transform)
        {
            // Drawing needs a MeshColliderComponent on the same entity; without one, nothing is
            // drawn.
            var capsule = transform.entity.GetComponent<MeshColliderComponent>();
            if (capsule != null)
            {
                var trsm = transform.localToWorldMatrix;

                var localRotation = transform.localRotation;
                var parentltw = transform.parent.localToWorldMatrix;
                foreach (var offset in offsetCurve.GetSortedKeyList(localRotation))
                {
                    // The color weight comes from each key's Key value: 0 gives green, 45 gives
                    // grey, and 22.5 lands halfway between.
                    var lerp = Mathf.InverseLerp(45f, 0f, offset.Key);
                    // Each key is drawn as the local pose with its correction applied, placed in
                    // world space through the parent's matrix.
                    var m = NumericsExtension.ComposeMatrix(transform.localPosition, localRotation * offset.Value.value, transform.localScale);
                    capsule.DrawWireMesh(parentltw * m, Color.Lerp(Color.grey, Color.green, lerp));
                }
                
                
                // The current pose is drawn in red over the key outlines.
                capsule.DrawWireMesh(trsm, Color.red);
            }
        }
    }
}
