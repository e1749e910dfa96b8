using System.Collections;
using System.Collections.Generic;
using Entities.Persistence;

namespace Entities.Enumerators.Hierarchy
{
	/// <summary>
	/// Enumerator that takes a list of ids and will return matching entities
	/// </summary>
	public class AllEntitiesWithIdsInWorldEnumerable : IEnumerable<Entity>
	{
		private IReadOnlyList<System.Guid> entityIds;
		
		private World world;

		/// <summary>
		/// Constructor for AllEntitiesWithIdsInWorldEnumerable
		/// </summary>
		/// <param name="world">World in which the entity vatch should be</param>
		/// <param name="entityIds">List of GUIDs for entities that we want</param>
		public AllEntitiesWithIdsInWorldEnumerable(World world, IReadOnlyList<System.Guid> entityIds)
		{
			this.world = world;
			this.entityIds = entityIds;
		}

		/// <summary>
		/// Enumerator for requested entities
		/// </summary>
		/// <returns>Returns the Entity with the ID that was in the Idlist</returns>
		public IEnumerator<Entity> GetEnumerator()
		{
			// Results keep the order of the id list, so duplicate ids give duplicate entries.
			foreach (var id in entityIds)
			{
				// Whatever GetEntityByID returns for an unknown id is passed straight through, and
				// it is not filtered out.
				yield return world.GetEntityByID(id);
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
