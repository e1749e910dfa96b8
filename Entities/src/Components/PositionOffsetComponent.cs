/*
 * Stores a point, and in the subclass also a rotation, in the owning entity's local space, tagged
 * with a ReferenceName that appears in the display name. The world getters map the local values
 * through the entity's transform on each call. When there is no entity or transform, they return
 * the local values unchanged.
 */
using MessagePack;
using Entities;
using EntityTypes.ExposedDetails.Attributes;
using EntityMathematics.Extensions;
using System.Numerics;

namespace Entities.Components
{
	public class PositionOffsetComponent : EntityComponent
	{
        [IgnoreMember]
		public override string FriendlyName
		{
			get
			{
				return "Position Offset (" + this.ReferenceName + ")";
			}
		}

		[Key("Position"), ExposedProperty("Position")]
		public Vector3 LocalPosition { get; set; } = Vector3.Zero;
		
		[Key("ReferenceName"), ExposedProperty("Reference Name")]
		public string ReferenceName;


		public virtual Vector3 GetWorldPosition()
		{
			if (entity != null && entity.transform != null)
			{
				return entity.transform.TransformPoint(LocalPosition);
			}
			return LocalPosition;
		}
	}
	
	public class PositionRotationOffsetComponent : PositionOffsetComponent
	{
        [IgnoreMember]
		public override string FriendlyName
		{
			get
			{
				return "Position & Rotation Offset (" + this.ReferenceName + ")";
			}
		}

		[Key("Rotation"), ExposedProperty("Rotation")]
		public Quaternion LocalRotation { get; set; } = Quaternion.Identity;


        /// <summary>
        /// Not serialized itself; it converts to and from LocalRotation on every access, so only
        /// the quaternion is stored.
        /// </summary>
        [IgnoreMember]
		[ExposedProperty("Local Rotation Euler")]
		public Vector3 localRotationEuler
		{
			get => LocalRotation.ToEuler();
			set => LocalRotation = NumericsExtension.Euler(value);
		}

		public virtual Quaternion GetWorldRotation()
		{
			if (entity != null && entity.transform != null)
			{
				// In System.Numerics order the local rotation is applied first and the entity's
				// rotation after it, so the offset is measured in the entity's frame.
				return entity.transform.rotation * this.LocalRotation;
			}
			return LocalRotation;
		}
	}
}
