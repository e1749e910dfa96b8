/*
 * Builds, in the constructor, the chain from a child up through its parent links to a given
 * ancestor, and then replays that stored list child-first. Later hierarchy changes are not
 * reflected. A null parent walks to the top of the hierarchy.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
	/// <summary>
	/// Takes two entities that are in the same hierarchy, parent -> child and will enumerate them from child to parent.
	/// </summary>
	public class EntityFromChildToParentEnumerable : IEnumerable<Entity>
	{
		protected readonly Entity                 parent;
		protected readonly Entity                 child;
		private            List<Entity> entities = new List<Entity>();

		public EntityFromChildToParentEnumerable(Entity parent, Entity child)
		{
			if (child == null)
			{
				throw new Exception("Child cannot be null in enumerator");
			}
			this.parent = parent;
			this.child = child;
			// When parent and child are the same entity, the list holds just that one entity.
			if (parent == child)
			{
				entities.Insert(0, child);
			}
			else
			{
				Entity e = child;
				do
				{
					entities.Add(e);
					e = e.parent;
					// With a non-null parent, running out of parents before reaching it means the
					// two entities are unrelated.
					if (parent != null && e == null)
					{
						throw new Exception("specified parent and child are not related in the hierarchy");
					}

					// The ancestor is added here because the loop stops as soon as it is reached.
					// For the chain C -> B -> A with parent A, the list is [C, B, A]; with a null
					// parent it is also [C, B, A], ending at the top.
					if (e == parent && e != null)
					{
						entities.Add(e);
					}
				} while (e != parent && e != null);
			}
		}

		public IEnumerator<Entity> GetEnumerator()
		{
			foreach (var e in entities)
			{
				yield return e;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
