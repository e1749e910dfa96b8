using System.Collections;
using System.Collections.Generic;
using Entities.Components.LiveInput;
using Entities.Persistence;

namespace Entities.Enumerators
{
	/// <summary>
	/// Enumerator class for LiveRoot entities within a world
	/// </summary>
	public class LiveRootEntitiesInWorldEnumerable : IEnumerable<Entity>
	{
		private readonly World world;

		/// <summary>
		/// Constructor for the LiveRootEntitiesInWorldEnumerable
		/// </summary>
		/// <param name="world">The world that we're trying to enumerate entities from</param>
		public LiveRootEntitiesInWorldEnumerable(World world)
		{
			this.world = world;
		}


		/// <summary>
		/// Enumerates live root entities
		/// </summary>
		/// <returns>An IEnumerator of Entity that contains only live root entites</returns>
		public IEnumerator<Entity> GetEnumerator()
		{
			// Only top-level entities are checked. A LiveInputComponent on a child does not make
			// its root count.
			foreach (var e in world.RootEntities)
			{
				// The component's presence alone qualifies the entity. Its state is not examined.
				LiveInputComponent liveComponent = e.GetComponent<LiveInputComponent>();
				if (liveComponent != null)
				{
					yield return e;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
