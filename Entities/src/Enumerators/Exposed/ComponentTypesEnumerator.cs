/*
 * Yields a fixed list of 15 component types in declaration order. Each call to GetEnumerator
 * starts again from the first entry, so every enumeration returns the same types in the same
 * order.
 */
using System;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Limits;
using Entities.Components.Physics;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators.Exposed
{
	public class ComponentTypesEnumerator : IEnumerable<Type>
	{
		/// <summary>
		/// This array alone decides which types are yielded and in what order. Adding, removing or
		/// reordering entries here changes what every enumeration returns.
		/// </summary>
		private readonly Type[] items = {
			typeof(AnimatableComponent),
			typeof(HumanoidComponent),
			typeof(HumanoidControlRigComponent),
			typeof(RetargetedSkinConfigurationsComponent),
			typeof(NullComponent),
			typeof(RotationLimitComponent),
			typeof(PositionLimitComponent),
			typeof(ScaleLimitComponent),
			typeof(CustomPropertiesComponent),
			typeof(RelationshipsComponent),
			typeof(SocketComponent),
			typeof(CapsuleColliderComponent),
			typeof(SphereColliderComponent),
			typeof(BoxColliderComponent),
			typeof(ImportedCharacterComponent),
		};

		public IEnumerator<Type> GetEnumerator()
		{
			foreach (var type in items)
			{
				yield return type;
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
