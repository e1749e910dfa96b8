using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
	/// <summary>
	/// Takes a root entity and will enumerate over all entities inside of it to find components of the type T.
	/// This enumeration will return the entities, until first matching entity, enumeration will move to the
	/// next entity down the hierarchy. ie, if two entities in the same hierarchy both hold components of the correct type,
	/// the second one, lower in the hierarchy, will not be found or returned.
	/// </summary>
	/// <typeparam name="T">type of the entity you want to enumerate over</typeparam>
	public class ComponentsOfTypeInHierarchyEnumerable<T> : IEnumerable<T> where T : class
	{
		protected readonly Entity root;

		public ComponentsOfTypeInHierarchyEnumerable(Entity entity)
		{
			root = entity;
		}

		public IEnumerator<T> GetEnumerator()
		{
			// The walk starts at the root entity itself, so a component on the root comes before
			// those on its descendants.
			foreach (var e in new AllEntitiesInHierarchyEnumerable(root))
			{
				// Lookup is by interface. An entity without a match is skipped and the walk
				// carries on below it.
				T c = e.GetComponentWithInterface<T>();
				if (c != null)
				{
					yield return c;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
