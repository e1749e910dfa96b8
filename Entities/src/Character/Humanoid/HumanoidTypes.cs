/*
 * Defines the humanoid data types. HumanBodyPart groups bones into a chain, with optional mapping
 * rules attached. HumanBodyPose stores one model-space rotation per bone in an array indexed by
 * the HumanBodyBone value (61 base plus 8 roll slots). It also keeps separate local rotations for
 * the roll bones, the hip model position, a hip offset and a height. A pose is captured either
 * from the humanoid's own bone entities or from a separate skeleton hierarchy whose entities are
 * matched by name. After MessagePack deserialization, OnDeserialize pads rotation arrays that were
 * stored shorter. HumanMappingRule is the abstract base for rules evaluated against a body part.
 */
using System.Collections.Generic;
using System.Numerics;
using Entities.Components;
using EntityTypes.Animation;
using MessagePack;
using Entities.Enumerators;
using EntityMathematics.Extensions;
using Serilog;
using Entities.Components.Reference;
using Entities.Abstractions.Helper;

namespace Entities.Character.Humanoid
{
    public class HumanBodyPart
    {
        public HumanBodyPartIndex bodyPart { get; private set; } = HumanBodyPartIndex.NONE;
        public bool optional { get; private set; } = false;
        public List<HumanBodyBone> nodes { get; private set; } = new List<HumanBodyBone>();       
        public List<HumanMappingRule> rules { get; set; } = new List<HumanMappingRule>();
        public HumanBodyPart(HumanBodyPartIndex bodyPart, List<HumanBodyBone> nodes, bool optional = false)
        {
            this.bodyPart = bodyPart;
            this.nodes = nodes;
            this.optional = optional;
        }
        /// <summary>
        /// Returns (HumanBodyBone)(-1) only when nodes is null; an empty list throws from the
        /// indexer instead.
        /// </summary>
        public HumanBodyBone GetFirstElement() => nodes?[0] ?? (HumanBodyBone)(-1);
        public HumanBodyBone GetLastElement() => nodes?[nodes.Count - 1] ?? (HumanBodyBone)(-1);
    }

    [MessagePackObject(keyAsPropertyName: false)]
    public class HumanBodyPose : IDeserializerHandler
    {
        /// <summary>
        /// The roll bones occupy the enum values right after the base bones, 61 to 68, which is
        /// what the index arithmetic in GetRollLocalRotation and InitializeRollRotations relies on.
        /// </summary>
        public const int BONES_BASE_COUNT = 61;
        public const int BONES_ROLL_COUNT = 8;

        /// <summary>
        /// Model-space rotations indexed by (int)HumanBodyBone; a bone that was never captured
        /// holds identity.
        /// </summary>
        [Key("rotations")] private Quaternion[] _rotations;
        [Key("hipPosition")] public Vector3 HipPosition { get; internal set; } = Vector3.Zero;
        [Key("hipOffset")] public Vector3 HipOffset { get; private set; } = Vector3.Zero;
        [Key("totalHeight")] public float TotalHeight { get; private set; } = 0;

        /// <summary>
        /// Local rotations of the roll bones only, at index (bone value - 61).
        /// </summary>
        [Key("rollRotations")] private Quaternion[] _rollRotations;

        [IgnoreMember] private readonly ILogger _logger;

        /// <summary>
        /// Clear is called here so that a new pose starts with both arrays filled with identity.
        /// </summary>
        public HumanBodyPose()
        {            
            _logger = Logger.GetLogger<HumanBodyPose>();
            Clear();
        }

        /// <summary>
        /// Uses the given array as is, without copying it. _rollRotations stays null, which
        /// GetRollLocalRotation answers with identity.
        /// </summary>
        internal HumanBodyPose(Quaternion[] rotations)
        {
            _rotations = rotations;
        }

        /// <summary>
        /// Hips and their root must resolve; otherwise a warning is logged and the pose is left
        /// untouched, because the return comes before Clear. Height is the head's model Y, or the
        /// hip's Y when there is no head. Bones with no entity keep identity.
        /// </summary>
        public void InitializeFromHumanoid(HumanoidComponent component)
        {
            var hipEntity = component.GetBoneEntity(HumanBodyBone.Hips)?.transform;
            var root = hipEntity?.root.transform;

            var headEntity = component.GetBoneEntity(HumanBodyBone.Head)?.transform;

            if (hipEntity == null || root == null)
            {
                _logger.Warning($"The minimal mapping in {component.Name} for HumanBodyPose is missing!");
                return;
            }

            Clear();
            HipPosition = hipEntity.modelPosition;
            TotalHeight = headEntity?.modelPosition.Y ?? HipPosition.Y;

            foreach (var bone in component.entitybones)
            {
                if (bone.Value != null && bone.Value.entity != null)
                {
                    _rotations[(int)bone.Key] = bone.Value.entity.transform.modelRotation;
                }
            }

            TransformComponent lefthip = component.GetBoneEntity(HumanBodyBone.LeftUpperLeg)?.transform;
            TransformComponent righthip = component.GetBoneEntity(HumanBodyBone.RightUpperLeg)?.transform;

            InitializeHipOffset(lefthip, righthip, hipEntity);
            InitializeRollRotations(component);
        }

        /// <summary>
        /// Leaves TotalHeight unchanged when the head is not mapped.
        /// </summary>
        public void RecalculateTotalHeight(HumanoidComponent component)
        {
            var head = component.GetBoneEntity(HumanBodyBone.Head)?.transform;
            if (head != null)
            {
                TotalHeight = head.modelPosition.Y;
            }
        }

        /// <summary>
        /// The array is reallocated only when it is null or the wrong length. A missing roll bone
        /// stores identity.
        /// </summary>
        public void InitializeRollRotations(HumanoidComponent component)
        {
            if (_rollRotations == null || _rollRotations.Length != BONES_ROLL_COUNT) _rollRotations = new Quaternion[BONES_ROLL_COUNT];
            for (int i = 0; i < BONES_ROLL_COUNT; i++)
            {
                int boneIndex = BONES_BASE_COUNT + i;
                var entity = component.GetBoneEntity((HumanBodyBone)(boneIndex))?.transform;
                _rollRotations[i] = entity?.localRotation ?? Quaternion.Identity;
            }
        }

        /// <summary>
        /// Same as the overload above, but each roll bone is read from the same-named entity under
        /// skeletonRoot.
        /// </summary>
        public void InitializeRollRotations(HumanoidComponent component, Entity skeletonRoot)
        {
            if (_rollRotations == null || _rollRotations.Length != BONES_ROLL_COUNT) _rollRotations = new Quaternion[BONES_ROLL_COUNT];
            for (int i = 0; i < BONES_ROLL_COUNT; i++)
            {
                int boneIndex = BONES_BASE_COUNT + i;
                var entity = FindCorrEntity(component.GetBoneEntity((HumanBodyBone)(boneIndex)), skeletonRoot)?.transform;
                _rollRotations[i] = entity?.localRotation ?? Quaternion.Identity;
            }
        }

        /// <summary>
        /// Use this method when pose is not stand alone it is part of skeleton root
        /// </summary>
        public void InitializeFromSkeletonPose(HumanoidComponent component, Entity skeletonPoseRoot)
        {
            // Each bone is resolved by matching names under skeletonPoseRoot, so that hierarchy
            // must reuse the humanoid's entity names. A bone with no match keeps identity.
            var hipEntity = FindCorrEntity(component.GetBoneEntity(HumanBodyBone.Hips), skeletonPoseRoot)?.transform;
            var root = hipEntity?.root.transform;

            var headEntity = FindCorrEntity(component.GetBoneEntity(HumanBodyBone.Head), skeletonPoseRoot)?.transform;

            if (hipEntity == null || root == null)
            {
                _logger.Warning($"The minimal mapping in {component.Name} for HumanBodyPose is missing!");
                return;
            }

            Clear();

            HipPosition = hipEntity.modelPosition;

            TotalHeight = headEntity?.modelPosition.Y ?? HipPosition.Y;

            foreach (var bone in component.entitybones)
            {
                if (bone.Value != null && bone.Value.entity != null)
                {
                    var corrEntity = FindCorrEntity(bone.Value.entity, skeletonPoseRoot);

                    if (corrEntity != null)
                    {
                        _rotations[(int)bone.Key] = corrEntity.transform.modelRotation;
                    }                    
                }
            }

            var lefthip = FindCorrEntity(component.GetBoneEntity(HumanBodyBone.LeftUpperLeg), skeletonPoseRoot)?.transform;
            var righthip = FindCorrEntity(component.GetBoneEntity(HumanBodyBone.RightUpperLeg), skeletonPoseRoot)?.transform;

            InitializeHipOffset(lefthip, righthip, hipEntity);
            InitializeRollRotations(component, skeletonPoseRoot);
        }

        /// <summary>
        /// NONE gives identity. For a local rotation, the inverse of the parent's model rotation is
        /// applied to the bone's model rotation; a root bone with no parent gets its model rotation
        /// back. Example: parent and child both at 90° about Y in model space give a local rotation
        /// of identity.
        /// </summary>
        public Quaternion GetRotation(HumanBodyBone bone, bool isLocal = false)
        {
            if (bone == HumanBodyBone.NONE) return Quaternion.Identity;
            else if (!isLocal)
            {
                return _rotations[(int)bone];
            }
            else
            {
                var parent = HumanBodyBoneUtils.GetParentBone(bone);
                var rot = parent != HumanBodyBone.NONE ? _rotations[(int)parent] : Quaternion.Identity;
                return rot.Invert() * _rotations[(int)bone];
            }
        }

        public Quaternion GetRollLocalRotation(HumanBodyBone bone)
        {
            // Example: bone value 63 maps to index 2. A value below 61 or above 68, or missing
            // roll data, gives identity.
            int index = (int)bone - BONES_BASE_COUNT;
            if (index < 0 || index >= BONES_ROLL_COUNT || _rollRotations == null) return Quaternion.Identity;
            return _rollRotations[index];
        }

        /// <summary>
        /// Compares only the 69 rotations, using a similarity test rather than exact equality. Hip
        /// position, hip offset, height and roll rotations are ignored.
        /// </summary>
        public virtual bool Equals(HumanBodyPose other)
        {
            for (int i = 0; i < BONES_BASE_COUNT + BONES_ROLL_COUNT; i++)
                if (!QuaternionExtensions.AreQuaternionsSimilar(_rotations[i], other._rotations[i])) return false;
            return true;
        }

        /// <summary>
        /// Copies values into this pose's own arrays, reallocating only when a length differs, so
        /// the two poses never share arrays. A null roll array in the other pose makes this one
        /// null as well.
        /// </summary>
        public void CopyFrom(HumanBodyPose other)
        {
            HipOffset = other.HipOffset;
            HipPosition = other.HipPosition;

            TotalHeight = other.TotalHeight;

            if (_rotations == null || _rotations.Length != other._rotations.Length) _rotations = new Quaternion[other._rotations.Length];
            System.Array.Copy(other._rotations, _rotations, other._rotations.Length);

            if (other._rollRotations == null) _rollRotations = null;
            else
            {
                if (_rollRotations == null || _rollRotations.Length != other._rollRotations.Length) _rollRotations = new Quaternion[other._rollRotations.Length];
                System.Array.Copy(other._rollRotations, _rollRotations, other._rollRotations.Length);
            }
        }

        /// <summary>
        /// Replaces each rotation in place with this rotation multiplied by the inverse of the
        /// other pose's rotation for the same bone; the other pose is not changed.
        /// </summary>
        public void CalculateRelativeTo(HumanBodyPose other)
        {
            for (int i = 0; i < BONES_BASE_COUNT + BONES_ROLL_COUNT; i++)
            {
                Quaternion inverse = Quaternion.Inverse(other._rotations[i]);
                _rotations[i] = _rotations[i] * inverse;
            }
        }

        /// <summary>
        /// The pose is identity when at least 1/3 or more of the rotations (bones) of the pose are identity.
        /// </summary>
        public bool IsIdentity()
        {
            // Is it a zero position? Fairly safe assumption
            if (HipPosition == Vector3.Zero) return true;

            // Only the 61 base bones are counted. Since 61/3 is 20 in integer division, the result
            // is true when 21 or more rotations are near identity.
            int total = 0, identity = 0;
            for (int i = 0; i < BONES_BASE_COUNT; i++)
            {
                if (QuaternionExtensions.AreQuaternionsSimilar(_rotations[i], Quaternion.Identity))
                {                    
                    identity += 1;
                }
                total += 1;
            }

            if (identity > total / 3) return true;
            else return false;
        }

        /// <summary>
        /// Pads a rotation array that was stored shorter. For example, with 61 stored rotations,
        /// slots 61 to 68 become identity and the first 61 are kept. An array that is null or
        /// already full length is left alone, and roll rotations are not adjusted.
        /// </summary>
        public void OnDeserialize()
        {
            int count = BONES_BASE_COUNT + BONES_ROLL_COUNT;
            if (_rotations != null && _rotations.Length < count)
            {
                var oldRotations = _rotations;
                _rotations = new Quaternion[count];
                for (int i = oldRotations.Length; i < count; i++) _rotations[i] = Quaternion.Identity;
                System.Array.Copy(oldRotations, _rotations, oldRotations.Length);
            }
        }

        /// <summary>
        /// Takes the midpoint of the two upper legs in world space, measures it from the hips, and
        /// expresses the result in the hips' local frame. Example: legs at (±0.1,0.9,0) and
        /// unrotated hips at (0,1,0) give (0,-0.1,0). If any input is null, the previous HipOffset
        /// is kept, because Clear does not reset it.
        /// </summary>
        private void InitializeHipOffset(TransformComponent lefthip, TransformComponent righthip, TransformComponent hips)
        {
            if (lefthip != null && righthip != null && hips != null)
            {
                Vector3 center =
                    (lefthip.position +
                     righthip.position) *
                    0.5f;
                Vector3 diff = center - hips.position;
                HipOffset = hips.rotation.Invert().MultiplyWithVector(diff);
            }
        }

        /// <summary>
        /// Resets the hip position and both rotation arrays to identity; HipOffset and TotalHeight
        /// are not reset here.
        /// </summary>
        private void Clear()
        {
            HipPosition = Vector3.Zero;
            // Length: 69 [61 + 8]
            _rotations = new Quaternion[BONES_BASE_COUNT + BONES_ROLL_COUNT];
            for (int i = 0; i < BONES_BASE_COUNT + BONES_ROLL_COUNT; i++) _rotations[i] = Quaternion.Identity;

            _rollRotations = new Quaternion[BONES_ROLL_COUNT];
            for (int i = 0; i < BONES_ROLL_COUNT; i++) _rollRotations[i] = Quaternion.Identity;
        }

        /// <summary>
        /// Returns the first entity, in hierarchy enumeration order, whose name equals the given
        /// entity's name, so duplicate names resolve to whichever comes first. A null entity gives
        /// null.
        /// </summary>
        private Entity FindCorrEntity(Entity entity, Entity poseRoot)
        {
            if (entity == null) return null;

            foreach (var rootChild in new AllEntitiesInHierarchyEnumerable(poseRoot))
            {
                if (rootChild.name == entity.name) return rootChild;
            }

            return null;
        }
    }

    /// <summary>
    /// A rule checked against a body part. secondPass marks rules that run in a later pass, and
    /// isDirty and templateName are plain settable state.
    /// </summary>
    public abstract class HumanMappingRule
    {
        public abstract string name { get; }
        public abstract bool secondPass { get; }
        public bool isDirty { get; set; }
        public string templateName { get; set; }
        public abstract bool EvaluateRule(HumanBodyPart bodyPart);
        protected HumanMappingRule() { }
    }

    /// <summary>
    /// Always accepts the body part and runs in the first pass.
    /// </summary>
    public class HumanMappingRuleNoParent : HumanMappingRule
    {
        public override string name => "MappingRuleNoParent";
        public override bool secondPass => false;
        public override bool EvaluateRule(HumanBodyPart bodyPart)
        {
            return true;
        }
        public HumanMappingRuleNoParent() { }
    }
}
