using System.Collections;
using System.Collections.Generic;
using Entities.Persistence.IWorld;

namespace Entities.Enumerators
{
	/// <summary>
	/// Takes a world and will enumerate over all entities inside of it to find components that
	/// implment or derive from the type parameter. This enumeration will return the entities, until first matching entity,
	/// enumeration will move to the next entity in the world.ie, if two entities in the same hierarchy both hold components of
	/// the correct type, the second one, lower in the hierarchy, will not be found or returned.
	/// </summary>
	/// <typeparam name="T">type of the entity you want to enumerate over</typeparam>
	public class ComponentsOfInterfaceInWorldEnumerable<T> : IEnumerable<T> where T : class
	{
		protected readonly IWorldOfEntities root;

		/// <summary>
		/// Stores the world only. The walk starts when enumeration begins, so changes made to the
		/// world before then are seen.
		/// </summary>
		public ComponentsOfInterfaceInWorldEnumerable(IWorldOfEntities world)
		{
			root = world;
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Checks every entity the world enumerable yields and returns a component from each
			// entity that has one. Entities without a match are skipped.
			foreach (var e in new AllEntitiesInWorldEnumerable(root))
			{
				// Matches by interface or base type, not by exact type, so T may be an interface.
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
