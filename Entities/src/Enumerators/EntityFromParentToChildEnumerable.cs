/*
 * Walks from a child up its parent links to an ancestor in the constructor and inserts each entity
 * at the front, so the stored list runs ancestor-first. That snapshot is then replayed. Whether
 * the ancestor itself appears depends on includeParent.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
	/// <summary>
	/// Takes two entities that are in the same hierarchy, parent -> child and will enumerate them from parent to child.
	/// </summary>
	public class EntityFromParentToChildEnumerable : IEnumerable<Entity>
	{
		protected readonly Entity parent;
		protected readonly Entity child;

		private List<Entity> entities = new List<Entity>();

		public EntityFromParentToChildEnumerable(Entity parent, Entity child, bool includeParent = false)
		{
			if (child == null)
			{
				throw new Exception("Child cannot be null in enumerator");
			}
			this.parent = parent;
			this.child = child;
			// When parent and child are the same entity, the list stays empty unless includeParent
			// is set.
			if (parent == child)
			{
				if (includeParent)
				{
					entities.Insert(0, child);
				}
			}
			else
			{
				Entity e = child;
				do
				{
					// Inserting at index 0 reverses the upward walk. For C -> B -> A with parent A
					// this gives [B, C], or [A, B, C] with includeParent. A null parent gives [A,
					// B, C] regardless of includeParent, since the top entity is added by this
					// line.
					entities.Insert(0, e);
					e = e.parent;
					// With a non-null parent, reaching the top without meeting it means the
					// entities are unrelated.
					if (parent != null && e == null)
					{
						throw new Exception("specified parent and child are not related in the hierarchy");
					}

					if (e == parent && e != null && includeParent)
					{
						entities.Insert(0, e);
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
