/*
 * Pairs a display name with an action on an Entity and offers a fixed list of these named actions
 * for callers to enumerate and run. The list currently holds only "Delete", bound to
 * EntityMethodsLibrary.RemoveFromWorld.
 */
namespace Entities.Enumerators
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Entities.Functions;

	public class EntityMethod
	{
		public string Name { get; private set; }
		Action<Entity> _method;

		/// <summary>
		/// Throws NullReferenceException if the constructor was given a null delegate.
		/// </summary>
		public void Execute(Entity entity) => _method(entity);

		public EntityMethod(string name, Action<Entity> method)
		{
			_method = method;
			Name = name;
		}
	}

	public class EntityFunctionsEnumerable: IEnumerable<EntityMethod>
	{
		List<EntityMethod> entityMethods = new List<EntityMethod>()
		{
			new EntityMethod("Delete", EntityMethodsLibrary.RemoveFromWorld),
		};

		public IEnumerator<EntityMethod> GetEnumerator()
		{
			foreach (var method in entityMethods)
			{
				yield return method;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
