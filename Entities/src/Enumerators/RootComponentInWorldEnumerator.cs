/*
 * For each entity the world lists, yields at most one component: the first T found by searching
 * that entity's hierarchy with ComponentsOfTypeInHierarchyEnumerable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Components;
using Entities.Persistence.IWorld;

namespace Entities.Enumerators
{
	/// <summary>
	/// Enumertes over an entity hierarchy.
	/// </summary>
	/// <typeparam name="T">Type of the component to find</typeparam>
	public class RootComponentInWorldEnumerator<T> : IEnumerable<T> where T : EntityComponent
	{
		protected readonly IWorldOfEntities world;

		public RootComponentInWorldEnumerator(IWorldOfEntities world)
		{
			this.world = world;
		}

		public IEnumerator<T> GetEnumerator()
		{
			foreach (var e in world.Entities)
			{
				foreach (var component in new ComponentsOfTypeInHierarchyEnumerable<T>(e))
				{
					yield return component;
					// Breaking after the first match stops the hierarchy search, so deeper
					// entities that also carry T are skipped. An entity whose hierarchy holds no T
					// contributes nothing.
					break;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
