/*
 * Base for components that hold EntityReference or IComponentReference members. InitEntity scans
 * all public and non-public instance members by reflection and collects their current reference
 * objects into two lists. OnDeserialize later asks each collected reference to resolve itself
 * against the entity's world. The lists are rebuilt only in InitEntity, so a member reassigned
 * afterwards is not seen.
 */
using System.Collections.Generic;
using System.Reflection;
using Entities.Components.Reference;
using Entities.Helper;
using MessagePack;

namespace Entities.Components
{
	public abstract class DependableEntityComponent : EntityComponent, IDeserializerHandler
	{
		[IgnoreMember] protected readonly List<EntityReference> entityDependencies = new List<EntityReference>();

		[IgnoreMember] protected readonly List<IComponentReference> componentDependencies = new List<IComponentReference>();

		public override void InitEntity(Entity entity)
		{
			base.InitEntity(entity);
			UpdateAllEntityReferences();
			UpdateAllComponentReferences();
		}

		public virtual void OnDeserialize()
		{
			foreach (EntityReference entityReference in entityDependencies)
			{
				// Null entries come from members that were null at scan time. References without
				// an entityId have nothing to resolve and are skipped.
				if (entityReference == null || entityReference.entityId == null)
				{
					continue;
				}

				entityReference.Deserialize(entity.world);
			}

			foreach (IComponentReference componentReference in componentDependencies)
			{
				if (componentReference == null)
				{
					continue;
				}

				componentReference.Deserialize(entity.world);
			}
		}

		private void UpdateAllEntityReferences()
		{
			entityDependencies.Clear();

			IEnumerable<MemberInfo> members =
				ReflectionHelper.GetAllMembers(GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			foreach (MemberInfo member in members)
			{
				// Requires the member's type to be exactly EntityReference, while component
				// references below match any type assignable to IComponentReference.
				if (ReflectionHelper.GetObjectType(member).Equals(typeof(EntityReference)))
					entityDependencies.Add(ReflectionHelper.GetValue(member, this) as EntityReference);
			}
		}

		private void UpdateAllComponentReferences()
		{
			componentDependencies.Clear();

			IEnumerable<MemberInfo> members =
				ReflectionHelper.GetAllMembers(GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			foreach (MemberInfo member in members)
			{
				if (typeof(IComponentReference).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
				{
					componentDependencies.Add(ReflectionHelper.GetValue(member, this) as IComponentReference);
				}
			}
		}
	}
}
