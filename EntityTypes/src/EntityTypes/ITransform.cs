/*
 * A node in a transform hierarchy with local position, rotation and scale, a parent and indexed
 * children. Setters are given for local and world space. TransformDirtyState uses bit values so
 * position and rotation changes in both spaces can be flagged together, e.g. AllLocalSpace = 3 and
 * All = 15.
 */
using System.Numerics;

namespace EntityTypes
{
	public interface ITransform
	{
				Vector3 localPosition { get; }
				Quaternion localRotation { get; }
				Vector3 localScale { get; }
				float uniformScale { get; }

				ITransform parent { get; }

				ITransform GetChild(int index);

				int childCount { get; }

				void SetWorldPosition(Vector3 position);

				Vector3 GetWorldPosition();

				void SetWorldRotation(Quaternion quaternion);

				Quaternion GetWorldRotation();

				void SetLocalRotation(Quaternion localRotation);

				void SetLocalPosition(Vector3 localPosition);
	}

		public enum TransformDirtyState
	{
				None = 0,
				LocalSpacePosition = 1 << 0,
				LocalSpaceRotation = 1 << 1,
				WorldSpacePosition = 1 << 2,
				WorldSpaceRotation = 1 << 3,

				AllLocalSpace = LocalSpacePosition | LocalSpaceRotation,
				AllWorldSpace = WorldSpacePosition | WorldSpaceRotation,

				All = LocalSpacePosition | LocalSpaceRotation | WorldSpacePosition | WorldSpaceRotation,
	}
}
