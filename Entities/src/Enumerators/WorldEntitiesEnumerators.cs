/*
 * Visits entities depth-first in pre-order, a parent before its children and children in index
 * order. The walk starts either below one entity or below every top-level entity of a world, and
 * the world walk also drives a filter that yields components of one type. Each level of depth adds
 * a nested iterator, and childCount is read again on every step, so changes made to the hierarchy
 * mid-walk affect what is visited.
 */
namespace Entities.Enumerators
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Entities.Components;
	using Entities.Persistence.IWorld;

	public class AllEntitiesInHierarchyEnumerable : IEnumerable<Entity>
	{
		protected readonly Entity root;

		public AllEntitiesInHierarchyEnumerable(Entity entity)
		{
			root = entity;
		}

		public IEnumerator<Entity> GetEnumerator()
		{
			foreach (var entity in ChildEnum(root))
				yield return entity;
		}

		/// <summary>
		/// For a root with children A and B, where A has child C, this yields root, A, C, B.
		/// </summary>
		IEnumerable<Entity> ChildEnum(Entity trans)
		{
			yield return trans;
			for (int i = 0; i < trans.childCount; i++)
			foreach(var c in ChildEnum(trans.GetChild(i)))
				yield return c;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class AllEntitiesInWorldEnumerable : IEnumerable<Entity>
	{
		protected readonly IWorldOfEntities root;

		public AllEntitiesInWorldEnumerable(IWorldOfEntities world)
		{
			root = world;
		}

		public IEnumerator<Entity> GetEnumerator()
		{
			// Each entry of root.Entities is walked as the root of its own subtree, with the same
			// pre-order as the single-root enumerable.
			foreach (var entity in root.Entities)
			foreach (var e in ChildEnum(entity))
				yield return e;
		}

		IEnumerable<Entity> ChildEnum(Entity trans)
		{
			yield return trans;
			for (int i = 0; i < trans.childCount; i++)
			foreach(var c in ChildEnum(trans.GetChild(i)))
				yield return c;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ComponentsOfATypeInWorldEnumerable : IEnumerable<EntityComponent>
	{
		protected readonly IWorldOfEntities _root;
		readonly Type _componentType;

		public ComponentsOfATypeInWorldEnumerable(IWorldOfEntities world, Type componenType)
		{
			_root = world;
			_componentType = componenType;
		}

		public IEnumerator<EntityComponent> GetEnumerator()
		{
			// GetComponent with the stored Type gives at most one component per visited entity,
			// and entities without one are skipped by the null check.
			foreach (var entity in new AllEntitiesInWorldEnumerable(_root))
			{
				var component = entity.GetComponent(_componentType);
				if (component != null)
				{
					yield return component;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
