using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Reference;
using Entities.Connection;

namespace EntitiesUserFunctions.Commands
{
	/// <summary>
	/// Adds humanoid setup to an entity, plus an AnimatableComponent when none exists in it or its
	/// children, and records both as addComponent/removeComponent pairs.
	/// </summary>
	public class CharacterizeCommand : ICommand, IListenForComponentReferences
	{
		private Entity entityToCharacterize;
		public List<IComponentReference> affectedComponentRefs { get; set; }

		public string doPath { get; private set; }
		public string undoPath { get; private set; }

		public object[] doValues { get; private set; }
		public object[] undoValues { get; private set; }

		private AnimatableComponent doAnimatableComponent = null;
		private HumanoidComponent doHumanoidComponent = null;


		public CharacterizeCommand(Entity entity)
		{
			affectedComponentRefs = new List<IComponentReference>();

			entityToCharacterize = entity;
			// Do and undo each carry several path/value pairs inside the values arrays, so the
			// paths themselves only hold this shared prefix.
			doPath = undoPath = "MultiplePropertiesPrefix";
		}


		public bool Do()
		{
			List<object> cmdData_do = new List<object>();
			List<object> cmdData_undo = new List<object>();

			// Check if the entity has an AnimatableComponent, and add one if not.
			AnimatableComponent animatableComponentFound = entityToCharacterize.GetComponentInChildren<AnimatableComponent>();
			// A component found anywhere in the children counts, so in that case nothing is added
			// and undo leaves it in place.
			if (animatableComponentFound == null)
			{
				animatableComponentFound = entityToCharacterize.AddComponent<AnimatableComponent>();

				cmdData_do.Add(SerializedPropertyChange.BuildPath(entityToCharacterize.TotalPath, "addComponent"));
				cmdData_do.Add(new[] { animatableComponentFound });
				cmdData_undo.Add(SerializedPropertyChange.BuildPath(entityToCharacterize.TotalPath, "removeComponent"));
				// Undo refers to the component by its guid string, not by the instance.
				cmdData_undo.Add(new[] { animatableComponentFound.guid.ToString() });

				// Stays null when an existing component was found; Redo and Undo use that null to
				// skip the animatable part.
				doAnimatableComponent = animatableComponentFound;
			}

			// Add a new HumanoidComponent on top of the parent.
			HumanoidComponent humanoidComponentFound = entityToCharacterize.AddComponent<HumanoidComponent>();
			InitializeHumanoidComponent(humanoidComponentFound);

			cmdData_do.Add(SerializedPropertyChange.BuildPath(entityToCharacterize.TotalPath, "addComponent"));
			cmdData_do.Add(new[] { humanoidComponentFound });
			cmdData_undo.Add(SerializedPropertyChange.BuildPath(entityToCharacterize.TotalPath, "removeComponent"));
			cmdData_undo.Add(new[] { humanoidComponentFound.guid.ToString() });

			doHumanoidComponent = humanoidComponentFound;

			doValues = cmdData_do.ToArray();
			undoValues = cmdData_undo.ToArray();

			return true;
		}


		// Set estimated values.
		static private void InitializeHumanoidComponent(HumanoidComponent humanoidComponent)
		{
			humanoidComponent.EstimateReferencesFromNewton();
			humanoidComponent.SetAsReferencePose();
		}


		public bool Redo()
		{
			// References are gathered before the components are re-added so they can be pointed
			// back at the restored instances afterwards.
			SetAffectedComponentRefs();

			if (doAnimatableComponent != null)
			{
				entityToCharacterize.AddComponent(doAnimatableComponent);
			}

			entityToCharacterize.AddComponent(doHumanoidComponent);

			UpdateAffectedComponentReferences();

			affectedComponentRefs.Clear();

			return true;
		}


		public bool Undo()
		{
			// Collect these before they are destroyed,
			// because then you won't be able to reach them
			// most likely once the entity has been reverted.
			SetAffectedComponentRefs();

			if (doAnimatableComponent != null)
			{
				// The stored instance may be stale after other steps, so the live one is looked up
				// by guid; if it is gone, nothing is removed.
				doAnimatableComponent = entityToCharacterize.world.Indexer.GetComponent(doAnimatableComponent.guid) as AnimatableComponent;
				if (doAnimatableComponent != null)
					entityToCharacterize.RemoveComponent(doAnimatableComponent);
			}

			// Unlike the animatable case there is no null check first, so this expects Do to have
			// run.
			doHumanoidComponent = entityToCharacterize.world.Indexer.GetComponent(doHumanoidComponent.guid) as HumanoidComponent;
			if (doHumanoidComponent != null)
			entityToCharacterize.RemoveComponent(doHumanoidComponent);

			UpdateAffectedComponentReferences();

			affectedComponentRefs.Clear();

			return true;
		}


		/// <summary>
		/// Appends without clearing, so callers clear the list after each use.
		/// </summary>
		private void SetAffectedComponentRefs()
		{
			if (doAnimatableComponent != null)
				affectedComponentRefs.AddRange(entityToCharacterize.world?.Indexer.GetEntityComponentReferences(doAnimatableComponent.guid) ?? new List<IComponentReference>());

			if (doHumanoidComponent != null)
				affectedComponentRefs.AddRange(entityToCharacterize.world?.Indexer.GetEntityComponentReferences(doHumanoidComponent.guid) ?? new List<IComponentReference>());
		}


		public void UpdateAffectedComponentReferences()
		{
			for (int i = 0; i < affectedComponentRefs.Count; ++i)
			{
				IComponentReference affectedComponentRef = affectedComponentRefs[i];

				// Each reference is rebound to the guid of the matching component type and then
				// deserialized against the world.
				if (affectedComponentRef.BaseComponentType == typeof(HumanoidComponent))
				{
					affectedComponentRef.External_UpdateId(doHumanoidComponent.guid);
					affectedComponentRef.Deserialize(entityToCharacterize.world);
				}
				if (affectedComponentRef.BaseComponentType == typeof(AnimatableComponent))
				{
					affectedComponentRef.External_UpdateId(doAnimatableComponent.guid);
					affectedComponentRef.Deserialize(entityToCharacterize.world);
				}
			}

			// Runs even when no references were affected.
			entityToCharacterize.world.ResolveWorldDependencies();
		}
	}
}
