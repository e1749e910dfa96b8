/*
 * Blends the rotations of a list of source entities into one rotation and writes it to the owning
 * entity. Each source has its own weight and quaternion offset. AddSource fills the first slot
 * whose entity is gone, or else appends, and CalcNormalizeWeights rescales the weights so they sum
 * to one. In HandleSecondPass, TryGetRotation blends the sources with a running weighted lerp and
 * then applies the Euler Offset. The result is written in world or local space and passed to any
 * IRotationLimit on the entity. RotationTarget is the serialized form of one source.
 */
using System;
using System.Collections.Generic;
using Entities.Abstractions.Generics;
using MessagePack;
using System.Numerics;
using Entities.Components.Animation.IK;
using Entities.Components.Reference;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics;

namespace Entities.Components.Constraints
{
    /// <summary>
    /// This component is to be replaced by constraints in LACS
    /// </summary>
    [Obsolete("This is to be replaced by Constraints in LACS")]
    public class RotationConstraintListComponent : EntityComponent
    {
        #region -- Properties --
        #region -- Public --

        /// <summary>
        /// Although exposed as "Position Offset", this vector is passed through Euler() in
        /// TryGetRotation and multiplied onto the blended rotation. It never moves a position.
        /// </summary>
        [Key("offset"), ExposedProperty("Position Offset")]
        public Vector3 Offset = Vector3.Zero;

        /// <summary>
        /// Self makes both the read of each source and the write to this entity use localRotation.
        /// Any other value uses world rotation.
        /// </summary>
        [Key("rotationspace"), ExposedProperty("Rotation Space")]
        public TransformSpace RotationSpace = TransformSpace.World;

        /// <summary>
        /// Checked by AddSource only after an append. When an emptied slot is reused, AddSource
        /// returns before this check is reached.
        /// </summary>
        [Key("normalizeweights"), ExposedProperty("Normalize Weights")]
        public bool NormalizeWeights = true;
        #endregion
        #region -- Public Read Only --

        [Key("rotationsourcelist"), ExposedProperty("RotationSources")]
        public readonly EventList<RotationTarget> RotationSourceList = new EventList<RotationTarget>();
        #endregion
        #region -- Public Internal --

        /// <summary>
        /// Staging values read by AddNewTest. They are not serialized, and they can be set only
        /// from inside this class.
        /// </summary>
        [IgnoreMember]
        public EntityReference RotationSource_NEW { get; private set; } = new EntityReference();

        [IgnoreMember]
        public float Weight_NEW { get; private set; } = 1f;

        [IgnoreMember]
        public Vector3 RotationOffset_NEW { get; private set; } = Vector3.Zero;
        #endregion
        #region -- Public --

        [IgnoreMember]
        public int SourceCount => RotationSourceList.Count;

        /// <summary>
        /// The null-conditional access yields null for a missing entry. Weight1Preview and
        /// RotationOffset1Preview index the list directly.
        /// </summary>
        [IgnoreMember]
        public EntityReference RotationSource1Preview => RotationSourceList?[Preview]?.RotationSource;

        [IgnoreMember]
        public float Weight1Preview
        {
            get => RotationSourceList[Preview].Weight;
            set => RotationSourceList[Preview].SetWeight(value);
        }

        [IgnoreMember]
        public Vector3 RotationOffset1Preview
        {
            get => RotationSourceList[Preview].Offset.ToEuler();
            // The offset is stored as a quaternion and converted to and from Euler angles on each
            // access, so the value read back can differ from the value written.
            set => RotationSourceList[Preview].SetOffset(value.Euler());
        }

        [IgnoreMember]
        public int Preview
        {
            get => _preview;
            // Keeps the index between 0 and SourceCount - 1. For example, setting 5 with three
            // sources stores 2.
            set => _preview = Mathf.Clamp(value, 0, SourceCount - 1);
        }
        #endregion
        #region -- Internal --

        [IgnoreMember]
        private int _preview = 0;
        #endregion
        #region -- Override --

        [IgnoreMember]
        public override string FriendlyName => "Rotation Constraint List";
        #endregion
        #endregion
        #region -- Methods --
        #region -- Public --

        public void AddNewTest()
        {
            // Does nothing when no entity is staged or when the staged weight is zero or negative.
            if (RotationSource_NEW.entity == null || Weight_NEW <= 0) return;

            AddSource(RotationSource_NEW.entity.transform, RotationOffset_NEW.Euler(), Weight_NEW);
        }

        public void AddSource(TransformComponent transformComponent, Quaternion offset, float weight = 1f)
        {
            // Scans for the first entry whose source entity is null and overwrites it in place, so
            // the list does not grow. Only when no such entry exists is a new target appended.
            if (RotationSourceList.Count > 0)
            {
                for (int i = 0; i < RotationSourceList.Count; i++)
                {
                    if (RotationSourceList[i].RotationSource?.entity != null) continue;
                    RotationSourceList[i] = new RotationTarget(transformComponent, weight, offset);
                    return;
                }
            }

            RotationSourceList.Add(new RotationTarget(transformComponent, weight, offset));

            if (NormalizeWeights) CalcNormalizeWeights();
        }

        [ExposedMethod]
        public void CalcNormalizeWeights()
        {
            // Example: weights 2 and 6 sum to 8, so each is multiplied by 0.125 and becomes 0.25
            // and 0.75. A sum of exactly 1, or a sum of zero or less, leaves every weight
            // unchanged.
            float combinedWeight = 0f;

            foreach (RotationTarget t in RotationSourceList)
                combinedWeight += t.Weight;

            if (combinedWeight != 1f && combinedWeight > 0f)
            {
                float combinedWeightInv = 1f / combinedWeight;

                foreach (RotationTarget t in RotationSourceList)
                    t.SetWeight(t.Weight * combinedWeightInv);
            }
        }

        public void HandleSecondPass(float time)
        {
            bool local = RotationSpace == TransformSpace.Self;

            // Writing happens only when TryGetRotation returns true, which it does for any
            // non-empty list. This holds even if every source is skipped, in which case the value
            // written is the identity times the offset.
            if (TryGetRotation(out Quaternion quaternion, local))
            {
                if (local)
                    entity.transform.localRotation = quaternion;
                else
                    entity.transform.rotation = quaternion;

                // Called after the write so that the limit clamps the blended rotation that was
                // just stored.
                entity.GetComponentWithInterface<IRotationLimit>()?.ApplyLimitToTransfrom();
            }
        }
        #endregion
        #region -- Internal --

        internal bool TryGetRotation(out Quaternion quaternion, bool local)
        {
            quaternion = Quaternion.Identity;

            if (RotationSourceList != null && RotationSourceList.Count > 0)
            {
                // Each source is lerped in by its weight over the weight accumulated so far. The first
                // positive-weight source uses t = 1 and fully replaces the identity.
                float accumulated = 0f;
                // Example: weights 0.25 and 0.75. The first source gives t = 0.25 / 0.25 = 1 and
                // replaces the identity. The second gives t = 0.75 / 1.0 = 0.75, so the result is
                // 25 percent of the first source and 75 percent of the second.
                foreach (var target in RotationSourceList)
                {
                    if (target.Weight <= 0 || target.RotationSource?.entity == null) continue;
                    accumulated += target.Weight;
                    quaternion = Quaternion.Lerp(quaternion, target.GetRotation(local), target.Weight / accumulated);
                }

                // Applied after blending, so it affects the combined rotation, not any single
                // source.
                quaternion *= Offset.Euler();

                return true;
            }

            return false;
        }

        public void Init()
        {
        }

        /// <summary>
        /// Gives every source's reference the owning entity's world, so it can be resolved there
        /// after load.
        /// </summary>
        internal void OnDeserialize()
        {
            foreach (RotationTarget source in RotationSourceList)
            {
                source.RotationSource.Deserialize(entity.world);
            }
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// Serialized by the string keys on its members. The parameterless constructor is available for
    /// deserialization.
    /// </summary>
    [MessagePackObject(false)]
    public class RotationTarget
    {
        #region -- Properties --
        #region -- Public --

        [Key("rotationsource")]
        public EntityReference RotationSource { get; private set; } = new EntityReference();
        
        [Key("weight")]
        public float Weight { get; set; } = 0f;

        [Key("offset")]
        public Quaternion Offset { get; set; } = Quaternion.Identity;
        #endregion
        #endregion
        #region -- Methods --
        #region -- Public --

        public RotationTarget() { }

        /// <summary>
        /// Stores the transform's entity, not the transform itself. GetRotation reads the transform
        /// from that entity later.
        /// </summary>
        public RotationTarget(TransformComponent transform, float weight, Quaternion offset)
        {
            if (RotationSource == null)
                RotationSource = new EntityReference();
            RotationSource.entity = transform.entity;
            Weight = weight;
            Offset = offset;
        }

        public void SetWeight(float w)
        {
            Weight = w;
        }

        public void SetOffset(Quaternion off)
        {
            Offset = off;
        }

        /// <summary>
        /// Takes the source's local or world rotation and multiplies its own Offset onto the right.
        /// It throws if the referenced entity is null, so callers skip such entries first.
        /// </summary>
        public Quaternion GetRotation(bool local = false)
        {
            if (local)
                return RotationSource.entity.transform.localRotation * Offset;

            return RotationSource.entity.transform.rotation * Offset;
        }
        #endregion
        #endregion
    }
}
