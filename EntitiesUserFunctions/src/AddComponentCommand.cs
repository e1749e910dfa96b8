/*
 * Adds a component of a given type to an entity as an undoable command and keeps component
 * references pointing at it across undo and redo. Do creates the component and records it. Undo
 * removes it by guid, and Redo re-adds the same instance. After either, every reference the
 * world's indexer holds for that guid is re-pointed and the world resolves its dependencies. Redo
 * and Undo rely on Do having run first, since they read the component it stored.
 */
using Entities;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Connection;
using EntitiesUserFunctions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EntitiesUserFunctions.Commands
{
    public class AddComponentCommand : ICommand, IListenForComponentReferences
    {
        public List<IComponentReference> affectedComponentRefs
        {
            get; set;
        }

        public AddComponentCommand(Entity entity, Type type)
        {
            this.affectedComponentRefs = new List<IComponentReference>();
            this.entity = entity ?? throw new ArgumentNullException(nameof(entity));
            this.type = type ?? throw new ArgumentNullException(nameof(type));
            // Both paths are built once from the entity's path at construction, so later changes
            // to that path do not reach them.
            doPath = SerializedPropertyChange.BuildPath(entity.TotalPath, "addComponent");
            undoPath = SerializedPropertyChange.BuildPath(entity.TotalPath, "removeComponent");
        }

        public bool Do()
        {
            component = entity.AddComponent(type);
            doValues = new object[] { component };
            // The do payload carries the component itself, while the undo payload carries only its
            // guid.
            undoValues = new object[] { component.guid };
            return true;
        }

        public bool Redo()
        {
            // References are looked up before the component is re-added so they can be re-pointed
            // once it is back. With no world this is null and the update loop is skipped.
            affectedComponentRefs = entity.world?.Indexer.GetEntityComponentReferences(component.guid);
            entity.AddComponent(component);
            UpdateAffectedComponentReferences();
            return true;
        }

        public bool Undo()
        {
            affectedComponentRefs = entity.world?.Indexer.GetEntityComponentReferences(component.guid);

            if (entity.components.Any(x => x.guid.Equals(component.guid)))
            {
                // The field is replaced by the instance the entity actually holds, so that
                // instance is the one removed here and later re-added by Redo.
                component = entity.components.First(x => x.guid.Equals(component.guid));
                entity.RemoveComponent(component);
                UpdateAffectedComponentReferences();
                return true;
            }
            else throw new InvalidOperationException($"{nameof(AddComponentCommand)} cannot find component with guid {component.guid} during undo");
        }

        public void UpdateAffectedComponentReferences()
        {
            if (affectedComponentRefs != null)
            {
                for (int i = 0; i < affectedComponentRefs.Count; i++)
                {
                    IComponentReference reference = affectedComponentRefs[i];
                    // Each reference is given the guid and then deserialized against the world, so
                    // it resolves to the component again.
                    reference.External_UpdateId(component.guid);
                    reference.Deserialize(entity.world);
                }
            }
            entity.world?.ResolveWorldDependencies();
        }

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        private Entity entity;
        private EntityComponent component;
        private readonly Type type;
    }
}
