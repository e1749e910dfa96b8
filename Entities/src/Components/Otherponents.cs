/*
 * Declares two data-only components: one holding a serialized rotation offset vector registered as
 * an animation target, and one that carries nothing but its display name.
 */
using MessagePack;
using Entities;
using System.Numerics;

using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components
{
	public class RotationOffsetComponent : EntityComponent
	{
        [IgnoreMember]
		public override string FriendlyName
		{
			get
			{
				return "Rotation Offset";
			}
		}

		[ExposedProperty("Rotation Offset")]
		[Key("rotationOffset")]
		[AnimationTarget("RotationOffset", true, false, false)]
		public Vector3 rotationOffset { get; set; }
	}

	public class SocketComponent : EntityComponent
	{
        [IgnoreMember]
		public override string FriendlyName
		{
			get
			{
				return "Socket";
			}
		}
	}

}
