/*
 * Removes a component from its entity and adds the same component object back on undo, keeping
 * other components' references to it working. The constructor asks the world's indexer which
 * references point at the component's guid. Undo re-adds the component, points each recorded
 * reference at that guid again and deserializes it against the world. Do, Redo and Undo all end by
 * resolving world dependencies.
 */
using System.Collections.Generic;
using Entities;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands {
	public class RemoveComponentCommand : ICommand, IListenForComponentReferences {
		private EntityComponent component;
		private Entity entity;

		public List<IComponentReference> affectedComponentRefs { get; set; }

		public RemoveComponentCommand(EntityComponent component) {
			// The references are collected before anything is removed, so the indexer can still
			// find them. With no world the list is null, and Undo then skips the reference update.
			this.affectedComponentRefs = component.entity.world?.Indexer.GetEntityComponentReferences(component.guid);

			this.entity = component.entity;
			this.component = component;

			this.doValues = new object[] { this.component.guid };
			this.undoValues = new object[] { this.component };

			this.doPath = SerializedPropertyChange.BuildPath(this.component.entity.TotalPath, "removeComponent");
			this.undoPath = SerializedPropertyChange.BuildPath(this.component.entity.TotalPath, "addComponent");
		}

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; }

		public bool Do() {
			if (this.entity != null) {
				this.entity.RemoveComponent(this.component);
				this.entity.world?.ResolveWorldDependencies();
				return true;
			}
			return false;
		}

		public bool Redo() {
			if (this.entity != null) {
				// Redo looks the component up again by guid in the entity's current list. When no
				// component with that guid is attached, it returns false without removing
				// anything.
				this.component = this.entity.components.Find(x => x.guid.Equals(this.component.guid));
				if (this.component != null) {
					this.entity.RemoveComponent(this.component);
					this.entity.world?.ResolveWorldDependencies();
					return true;
				}
			}
			return false;
		}

		public bool Undo() {
			if (this.entity != null) {
				this.entity.AddComponent(this.component);
				UpdateAffectedComponentReferences();
				return true;
			}
			return false;
		}

		public void UpdateAffectedComponentReferences() {
			//Update path for references to this component if it is added again
			if (affectedComponentRefs != null) {
				for (var i = 0; i < affectedComponentRefs.Count; i++) {
					var componentRef = affectedComponentRefs[i];
					componentRef.External_UpdateId(this.component.guid);
					componentRef.Deserialize(this.entity.world);
				}
			}

			entity.world?.ResolveWorldDependencies();
		}
	}
}
