/*
 * Defines the serialized base of animatable references: a string key plus a reference to an
 * AnimatableComponent target, with helpers that reach the target's entity and its components.
 * Deserialize hands the world to the target reference so it can load against it.
 */
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Reference;
using Entities.Persistence.IWorld;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation
{
    /// <summary>
    /// Union tags 0 and 1 identify the subclass in serialized data, and changing them would misread
    /// stored references.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    [Union(0, typeof(AnimatableReference))]
    [Union(1, typeof(AnimatableReferenceKey))]
    [JetBrains.Annotations.UsedImplicitly(JetBrains.Annotations.ImplicitUseTargetFlags.WithMembers)]
    public abstract class BaseAnimatableReference
    {
        [Key("Key")]
        protected string baseKey { get; set; }

        public void SetTarget(AnimatableComponent component)
        {
            target.component = component;
        }

        [Key("Target")]
        [ExposedProperty("Target", writable: false, mergeData: false)]
        public ComponentReference<AnimatableComponent> target { get; private set; } =
            new ComponentReference<AnimatableComponent>();

        protected BaseAnimatableReference()
        {
        }

        public virtual string GetFriendlyName()
        {
            // Example: key "Skeletal" with a target on an entity named Actor gives
            // "Skeletal:Actor"; without a target component it gives "Skeletal:not set".
            var targetEntityName = target.component != null ? target.component.entity.name : "not set";
            return $"{baseKey}:{targetEntityName}";
        }

        public string GetKey()
        {
            return baseKey;
        }


        public virtual void Deserialize(IWorldOfEntities world)
        {
            target.Deserialize(world);
        }


        /// <summary>
        /// False when there is no target entity or it has no component implementing T.
        /// </summary>
        public bool TryGetTargetEntityComponentWithInterface<T>(out T component) where T : EntityComponent
        {
            component = null;
            if(TryGetTargetEntity(out var e))e.TryGetComponentWithInterface(out component);
            return component != null;
        }

        public bool TryGetTargetEntity(out Entity entity){
            entity = target?.component?.entity;
            return entity != null;
        }
    }
}
