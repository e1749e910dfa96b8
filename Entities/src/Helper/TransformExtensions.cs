/*
 * Converts between TransformComponent and EntityTypes.Transform, and resets a component to
 * identity.
 */
using Entities.Components;
using EntityTypes;
using System.Numerics;

namespace Entities.Helper
{
	public static class TransformExtensions
	{
		public static EntityTypes.Transform TransformFromTransformComponent(TransformComponent transformComponent)
		{
			var transform = new EntityTypes.Transform();
			// Captures both local and world values, with lossyScale as the scale.
			transform.Set(transformComponent.localPosition, transformComponent.localRotation, transformComponent.position, transformComponent.rotation, transformComponent.lossyScale);
			return transform;
		}

		/// <summary>
		/// Writes back only local position, rotation and scale; the world position, rotation and
		/// lossy scale read by TransformFromTransformComponent are not applied here.
		/// </summary>
		public static void TransformComponentFromTransform(ref TransformComponent transformComponent, EntityTypes.Transform transform)
		{
			transformComponent.SetLocalPosition(transform.localPosition);
			transformComponent.SetLocalRotation(transform.localRotation);
			transformComponent.SetLocalScale(transform.localScale);
		}

		public static void ResetTransformComponent(ref TransformComponent transformComponent)
		{
			transformComponent.SetLocalPosition(Vector3.Zero);
			transformComponent.SetLocalRotation(Quaternion.Identity);
			transformComponent.SetLocalScale(Vector3.One);
		}
	}
}
