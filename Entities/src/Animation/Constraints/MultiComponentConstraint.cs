/*
 * Holds an ordered list of references to components of type T, each made of a component path and
 * an animatable key. The single-reference calls add an entry or read entry 0. The indexed calls
 * read or rewrite an existing entry through a shared bounds check.
 * DoesConstraintReferenceComponent resolves each entry against the animatables span to match a
 * component. Copy gives the clone its own list of copied entries, so edits to one constraint do
 * not reach the other.
 */
using System;
using System.Runtime.CompilerServices;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;
using Entities.Components;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;

namespace Entities.Animation.Constraints
{
    [MessagePackObject]
    public abstract class MultiComponentConstraint<T> : BaseConstraint where T : EntityComponent
    {
        [IgnoreMember] private readonly ILogger _logger;

        /// <summary>
        /// The list is readonly, so it is filled, rewritten in place, or replaced by reflection in
        /// Copy, but never reassigned directly.
        /// </summary>
        [Key("ConstrainedComponents"), ExposedPropertyList("Constrained Components", true, false, false, new Type[] { typeof(TransformComponent) }, null, "GetFriendlyName")]
        public readonly EventList<ConstraintComponentReference<T>> constrainedComponents= new EventList<ConstraintComponentReference<T>>();

        public MultiComponentConstraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<MultiComponentConstraint<T>>();
        }

        /// <summary>
        /// This appends rather than replaces: calling it twice with different paths leaves two
        /// entries, and only the indexed overload can change an existing one.
        /// </summary>
        public override void SetComponentReference(string componentpath, string animatablekey)
        {
            var item = new ConstraintComponentReference<T>();
            item.componentPath = componentpath;
            item.animatableKey = animatablekey;
            constrainedComponents.Add(item);
        }

        public override void GetComponentReference(out string componentPath, out string animatableKey)
        {
            // With no entries, both outputs become empty strings and an error is logged, so
            // callers never receive null.
            if (constrainedComponents.Count == 0)
            {
                componentPath = "";
                animatableKey = "";
                _logger.Error($"[MultiComponentConstraint] constained components are empty");
                return;
            }

            // Only the first entry is reported; later entries are reachable through the indexed
            // overload.
            componentPath = constrainedComponents[0].componentPath;
            animatableKey = constrainedComponents[0].animatableKey;
        }

        [IgnoreMember] public override int componentCount => constrainedComponents.Count;

        protected virtual bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
        {
            // Valid indices run from 0 to Count-1. With three entries, index 3 or -1 fails, logs
            // an error and yields null.
            if (index >= 0 && index < constrainedComponents.Count)
            {
                componentreference = constrainedComponents[index];
                return true;
            }
            _logger.Error($"[MultiComponentConstraint] TryGetConstraintComponentReferenceByIndex where index is out of bounds");
            componentreference = null;
            return false;
        }

        public override bool DoesConstraintReferenceComponent(ReadOnlySpan<BaseAnimatableReference> animatables, EntityComponent entityComponent)
        {
            if (constrainedComponents.Count == 0)
                return false;
            
            for (int i = 0; i < constrainedComponents.Count; i++)
            {
                // Each entry is resolved against the span and compared with ==; the first match
                // returns true.
                if (constrainedComponents[i].GetReferencedEntityComponent(animatables) == entityComponent)
                    return true;
            }
            
            return false;
        }

        public override Type GetConstraintComponentType()
        {
            return typeof(T);
        }
        
        public override void InternalResetProperties()
        {
            enforcement = 1;
        }
        
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
        }
        
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            if (TryGetConstraintComponentReferenceByIndex(index, out var constraintComponentReference))
            {
                // The entry is a reference type, since it supports an as cast in Copy, so writing
                // through the interface changes the object stored in the list.
                constraintComponentReference.componentPath = componentpath;
                constraintComponentReference.animatableKey = animatablekey;
                return true;
            }
            // The bounds helper has already logged an error, so an out-of-range index produces
            // both that error and this message.
            _logger.Information($"Set Index '{index}' is out of bounds");
            return false;
        }

        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            if (TryGetConstraintComponentReferenceByIndex(index, out var constraintComponentReference))
            {
                componentpath = constraintComponentReference.componentPath;
                animatablekey = constraintComponentReference.animatableKey;
                return true;
            }
            _logger.Information($"Get Index '{index}' is out of bounds");
            componentpath = "";
            animatablekey = "";
            return false;
        }

        /// <summary>
        /// MemberwiseClone shares the readonly list with the original, so the clone is given its
        /// own list, which is then filled with copies. The Clear call empties the clone's own list.
        /// </summary>
        public override BaseConstraint Copy()
        {
            var t = MemberwiseClone() as MultiComponentConstraint<T>;
            // Reflection is needed because a readonly field cannot be assigned outside a
            // constructor; nameof keeps the lookup tied to the public field.
            typeof(MultiComponentConstraint<T>).GetField(nameof(constrainedComponents)).SetValue(t, new EventList<ConstraintComponentReference<T>>());
            t.constrainedComponents.Clear();
            for (int i = 0; i < constrainedComponents.Count; i++)
            {
                // Each entry is copied, not shared. The as cast leaves null in the new list if an
                // entry's Copy returns some other type.
                t.constrainedComponents.Add(constrainedComponents[i].Copy() as ConstraintComponentReference<T>);
            }
            return t;
        }
    }
}
