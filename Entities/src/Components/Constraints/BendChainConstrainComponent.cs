using Entities.Components.Animation.IK;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Entities.Components.Constraints
{
    /// <summary>
    /// This component is to be replaced by constraints in LACS
    /// </summary>
    [Obsolete("This is to be replaced by Constraints in LACS")]
    public class BendChainConstrainComponent : EntityComponent
    {
        #region -- Types --

        /// <summary>
        /// One link per transform in the chain. The weight is the link's biased blend fraction, and
        /// the offset is a partial inverse of RotationOffset.
        /// </summary>
        public struct ChainLink
        {
            public TransformComponent transform;
            public float weight;
            public Quaternion offset;
        }
        #endregion
        #region -- Properties --
        #region -- Public --
        
        /// <summary>
        /// The first transform of the chain 
        /// </summary>
        [Key("basetransform"), ExposedProperty("Base Transform")]
        public ComponentReference<TransformComponent> BaseTransform { get; private set; } = new ComponentReference<TransformComponent>();

        /// <summary>
        /// The transform that indicates the desired rotation for transforms that lay between this one and the base transform 
        /// </summary>
        [Key("rotationsource"), ExposedProperty("Rotation Source")]
        public ComponentReference<TransformComponent> RotationSource { get; private set; } = new ComponentReference<TransformComponent>();

        /// <summary>
        /// Offset from the base tranform. 
        /// </summary>
        [Key("baseoffset"), ExposedProperty("Base offset")]
        public Quaternion BaseOffset = Quaternion.Identity;

        /// <summary>
        /// Offset from the rotation source.
        /// </summary>
        [Key("rotationoffset"), ExposedProperty("Rotation Offset")]
        public Quaternion RotationOffset = Quaternion.Identity;

        /// <summary>
        /// A value to indicate how strong the bias should be
        /// 0.5f = linear
        /// lower > more towards base transform 
        /// higher > more towards rotation source
        /// </summary>
        [Key("bias")] 
        public float Bias { get; set; } = 0.5f;

        /// <summary>
        /// Indicates if the constraint should be applied after rotation limits have been applied 
        /// </summary>
        [Key("postapplylimits")]
        public bool PostApplyLimits { get; set; } = true;
        #endregion
        #region -- Public Internal --

        /// <summary>
        /// A list containing information about the individual links of the chain.
        /// If you edit this Initialize() has to be called again
        /// </summary>
        [IgnoreMember]
        public ChainLink[] links { get; set; }
        #endregion
        #region -- Private --

        [IgnoreMember]
        private bool _initialized = false;
        #endregion
        #region -- Override --

        [IgnoreMember]
        public override string FriendlyName => "Bend Constrain";
        #endregion
        #endregion
        #region -- Methods --
        #region -- Static --

        /// <summary>
        /// Remaps a fraction in [0,1] so that 0.5 maps to the bias value and the end points stay
        /// fixed. Example: value 0.25 with bias 0.5 gives 0.25; with bias 0.8 it gives 0.4.
        /// </summary>
        private static float Movebias(float value, float bias)
        {
            if (value < 0.5f)
            {
                return value * 2 * bias;
            }
            else
            {
                return 1 - ((1 - value) * 2 * (1 - bias));
            }
        }
        #endregion
        #region -- Public --

        /// <summary>
        /// This is necessary to calculate the offsets between the transforms
        /// Has to be performed, after any structural edits
        /// </summary>
        [ExposedMethod]
        public void Initialize()
        {
            List<TransformComponent> transforms = new List<TransformComponent>();
            // Walks the parent chain from this entity up to BaseTransform. If BaseTransform is not
            // an ancestor, the recursion reaches a missing parent.
            AddParentTransform(ref transforms, entity.transform);

            // After reversing, index 0 is the base transform and the last index is this entity.
            transforms.Reverse(); //We don't want the entity at the end of the list

            links = new ChainLink[transforms.Count];

            Quaternion inverse = Quaternion.Inverse(RotationOffset);

            for (int i = 0; i < links.Length; i++)
            {
                // Evenly spaced fraction from 0 to 1 across the links. With a single link, 1/0
                // gives infinity and 0*infinity gives NaN.
                float fractionLinks = 1/(links.Length-1f)*i;
                float bias = Movebias(fractionLinks, Bias);
                
                links[i] = new ChainLink()
                {
                    transform = transforms[i],
                    weight = bias,
                    offset = Quaternion.Lerp(Quaternion.Identity, inverse, bias)
                };
            }

            _initialized = true;
        }
        #endregion
        #region -- Private --

        private void AddParentTransform(ref List<TransformComponent> inList, TransformComponent component)
        {
            inList.Add(component);

            if (component == BaseTransform.component) return;
            AddParentTransform(ref inList, component.entity.parent.transform);
        }
        #endregion
        #region -- Public Internal --

        public void HandleSecondPass(float time)
        {
            if (!_initialized) return;
            // Link 0 (the base) is only read and never written. The loop starts at 1.
            Quaternion baseRot = links[0].transform.rotation * BaseOffset;
            Quaternion destRot = RotationSource.component.rotation * RotationOffset;
            
            for (int i = 1; i < links.Length; i++)
            {
                links[i].transform.rotation = Quaternion.Lerp(baseRot,
                    destRot, links[i].weight) * links[i].offset;
                
                // The limit runs after each link's rotation is set, so later links are not
                // affected by it because their rotation comes from baseRot and destRot.
                if (PostApplyLimits
                    && links[i].transform.entity.GetComponentWithInterface<IRotationLimit>() is IRotationLimit limit)
                    limit.ApplyLimitToTransfrom();
            }
        }
        #endregion
        #endregion
    }
}
