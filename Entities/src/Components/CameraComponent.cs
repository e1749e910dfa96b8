/*
 * Holds camera settings as serialized public fields. Depth, focal length, sensor size, lens shift
 * and gate fit have no initializers, while field of view, near clip plane and far clip plane
 * default to 60, 0.3 and 1000.
 */
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components
{
	/// <summary>
	/// A camera that can transform the World into a renderable picture
	/// </summary>
	public class CameraComponent : EntityComponent
	{
		[Key("depth")]
		[ExposedProperty(label: "Depth")]
		public float depth;
		[Key("focalLength")]
		[ExposedProperty(label: "Focal Length")]
		public float focalLength;
		/// <summary>
		/// Unlike depth, focal length and the lens values, sensor size, lens shift and gate fit
		/// carry no ExposedProperty label.
		/// </summary>
		[Key("sensorSize")]
		public Vector2 sensorSize;
		[Key("lensShift")]
		public Vector2 lensShift;
		[Key("gateFit")]
		public CameraGateFit gateFit;

		[Key("fieldOfView")]
		[ExposedProperty(label: "Field Of View")]
		public float fieldOfView = 60f;
		[Key("nearClipPlane")]
		[ExposedProperty(label: "Near Clip Plane")]
		public float nearClipPlane = 0.3f;
		[Key("farClipPlane")]
		[ExposedProperty(label: "Far Clip Plane")]
		public float farClipPlane = 1000f;

		[IgnoreMember]
		public override string FriendlyName => "Camera";
	}
}
