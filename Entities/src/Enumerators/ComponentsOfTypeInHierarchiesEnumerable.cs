using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
	/// <summary>
	/// Takes a list of entities and enumerates over the first top down instance of a component of T type.
	/// </summary>
	public class ComponentsOfTypeInHierarchiesEnumerable<T> : IEnumerable<T> where T : class
    {
		protected readonly IEnumerable<Entity> roots;
		
		public ComponentsOfTypeInHierarchiesEnumerable(IEnumerable<Entity> entities)
		{
			roots = entities;
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Roots are walked in the order given. A root listed twice is walked twice, so its
			// components are returned twice.
			foreach (var root in roots)
			{
				// Each root's whole hierarchy is searched, not only its first match.
				foreach (var e in new AllEntitiesInHierarchyEnumerable(root))
				{
					T c = e.GetComponentWithInterface<T>();
					if (c != null)
					{
						yield return c;
					}
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
