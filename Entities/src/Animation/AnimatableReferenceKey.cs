/*
 * Defines a serializable animatable reference whose key can be changed after construction through
 * the Key property.
 */
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components.Animation;
using JetBrains.Annotations;
using MessagePack;

namespace Entities.Animation
{
    [MessagePackObject(keyAsPropertyName:false)]
    [JetBrains.Annotations.UsedImplicitly(JetBrains.Annotations.ImplicitUseTargetFlags.WithMembers)]
    public class AnimatableReferenceKey : BaseAnimatableReference
    {
        /// <summary>
        /// Not serialized itself; the value lives in baseKey, which the base class stores under
        /// "Key".
        /// </summary>
        [ExposedProperty("Key", false, false)]
        [IgnoreMember]
        public string Key {
            get => baseKey;
            set => baseKey = value;
        }

        /// <summary>
        /// Starts with an empty key rather than null.
        /// </summary>
        public AnimatableReferenceKey() 
        {
            Key = "";
        }
        
        public AnimatableReferenceKey(string key)
        {
            Key = key;
        }
            
        public AnimatableReferenceKey(string key, AnimatableComponent target) : this(key)
        {
            this.target.component = target;
        }
    }
}
