/*
 * Defines a serializable animatable reference whose key is fixed at construction, optionally
 * together with a target component.
 */
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components.Animation;
using JetBrains.Annotations;
using MessagePack;

namespace Entities.Animation
{
    [MessagePackObject(keyAsPropertyName:false)]
    [JetBrains.Annotations.UsedImplicitly(JetBrains.Annotations.ImplicitUseTargetFlags.WithMembers)]
    public class AnimatableReference : BaseAnimatableReference
    {
        /// <summary>
        /// Exposed for display but not serialized itself; the value lives in the base class's
        /// baseKey.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Key", false, false)]
        public string key => baseKey;

        [SerializationConstructor]
        protected AnimatableReference()
        {
        }

        public AnimatableReference(string key)
        {
            baseKey = key;
        }
            
        public AnimatableReference(string key, AnimatableComponent target) : this(key)
        {
            this.target.component = target;
        }
    }
}
