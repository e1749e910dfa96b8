using System.Collections;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Components;
using Entities.Persistence.IWorld;

namespace Entities.Enumerators
{
	/// <summary>
	/// Takes a world and will enumerate over all entities inside of it to find components of the type T.
	/// This enumeration will return the entities, until first matching entity, enumeration will move to the
	/// next entity in the world.ie, if two entities in the same hierarchy both hold components of the correct type,
	/// the second one, lower in the hierarchy, will not be found or returned.
	/// </summary>
	/// <typeparam name="T">type of the entity you want to enumerate over</typeparam>
	public class ComponentsOfTypeInWorldEnumerable<T> : IEnumerable<T> where T : EntityComponent
	{
		protected readonly IWorldOfEntities world;

		public ComponentsOfTypeInWorldEnumerable(IWorldOfEntities world)
		{
			this.world = world;
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Checks every entity the world enumerable yields and returns a component from each
			// entity that has one.
			foreach (var e in new AllEntitiesInWorldEnumerable(world))
			{
				// Matches by component type rather than by interface, which is why T is bound to
				// EntityComponent.
				T c = e.GetComponent<T>();
				if (c != null)
				{
					yield return c;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
