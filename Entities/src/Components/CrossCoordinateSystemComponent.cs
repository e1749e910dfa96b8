/*
 * Computes a joint's Euler angles from the axes of two transforms: the joint's own update
 * orientation and its parent's. Axis pairs are picked by segment type, and left-side joints are
 * mirrored with a factor of -1. Both transforms are persisted as mapping references, and setting
 * either property clears and refills its reference. OnDeserialize must run before GetRotation so
 * that the references are resolved against the entity's world and the transform fields restored.
 * GetRotation builds a normal from two axes, rotates it by -90 degrees about each, measures signed
 * angles and wraps each result toward the range -180 to 180.
 */
using System;
using System.Linq;
using System.Numerics;
using EntityMathematics.Extensions;
using MessagePack;

namespace Entities.Components
{
	/// <summary>
	/// Contains the information about which joint the calculation should be based on. Contains the update orientation and parent update orientation in order to create a right handed coordinate system around the joint. New equations need to return an Euler angle consisting of vector3 with (X, Y, Z) which is? (, ?, ?).
	/// </summary>
	public class CrossCoordinateSystemComponent : EntityComponent, IDeserializerHandler
	{
		/// <summary>
		/// Selects which axes GetRotation reads and which angle formulas it applies. KneeTibial and
		/// Humerus read the same axes, but only Humerus has its own formulas.
		/// </summary>
		public enum SegmentType
		{
			Thorax, Pelvic, Femoral, Calcaneus, Forearm, Ulnar, Head,
			Scapula, KneeTibial, Humerus
		};

		[Key("_jointType")] private SegmentType _jointType;
		[Key("_isLeft")] private bool _isLeft;
		[Key("_updateOrientationMappingReference")]
		private MappingReference _updateOrientationMappingReference = new MappingReference();
		[Key("_parentUpdateOrientationMappingReference")]
		private MappingReference _parentUpdateOrientationMappingReference = new MappingReference();

		[IgnoreMember]
		private TransformComponent _updateOrientation;
		[IgnoreMember]
		private TransformComponent _parentUpdateOrientation;

		[IgnoreMember]
		public SegmentType JointType
		{
			get => _jointType;
			set => _jointType = value;
		}

		/// <summary>
		/// Sets the update orientation <see cref="TransformComponent"/>.
		/// </summary>
		[IgnoreMember]
		public TransformComponent UpdateOrientation
		{
			get => _updateOrientation;
			set
			{
				_updateOrientation = value;

				// The reference is cleared first so it holds exactly this one component, which
				// OnDeserialize later reads back with Single.
				_updateOrientationMappingReference.Clear();
				_updateOrientationMappingReference.AddComponent(value);
			}
		}

		/// <summary>
		/// Sets the parent update orientation <see cref="TransformComponent"/>.
		/// </summary>
		[IgnoreMember]
		public TransformComponent ParentUpdateOrientation
		{
			get => _parentUpdateOrientation;
			set
			{
				_parentUpdateOrientation = value;

				_parentUpdateOrientationMappingReference.Clear();
				_parentUpdateOrientationMappingReference.AddComponent(value);
			}
		}

		/// <summary>
		/// Flags the left body of the <see cref="EntityComponent"/> to be true if it is.
		/// </summary>
		[IgnoreMember]
		public bool IsLeft
		{
			get => _isLeft;
			set => _isLeft = value;
		}

		public void OnDeserialize()
		{
			_updateOrientationMappingReference.OnDeserialize(entity.world);
			_parentUpdateOrientationMappingReference.OnDeserialize(entity.world);

			// Single needs exactly one resolved component, so it throws if the update orientation
			// was never set. The parent reference is optional and is read only when it holds
			// something.
			_updateOrientation = (TransformComponent)_updateOrientationMappingReference.Single();

			if (_parentUpdateOrientationMappingReference.Any())
			{
				_parentUpdateOrientation = (TransformComponent)_parentUpdateOrientationMappingReference.Single();
			}
		}

		/// <summary>
		/// Returns a <see cref="Vector3"/> containing the new Euler angles to apply to the joint.
		/// </summary>
		/// <returns>New Euler angles that Unity can apply.</returns>
		public Vector3 GetRotation()
		{
			Vector3 eulerOutput = new Vector3();
			Vector3 axis1 = new Vector3();
			Vector3 axis2 = new Vector3();
			Vector3 axis3 = new Vector3();
			Vector3 axis4 = new Vector3();

			// Left-side joints flip the sign of selected axes and angles by multiplying with -1.
			int leftFactor = 1;
			if (_isLeft)
			{
				leftFactor = -1;
			}

			// Thorax and Pelvic measure against the fixed X and Y unit axes, so they need no
			// parent transform.
			if (_jointType == SegmentType.Thorax || _jointType == SegmentType.Pelvic)
			{
				axis1 = Vector3.UnitX;
				axis2 = Vector3.UnitY;
				axis3 = _updateOrientation.right;
				axis4 = _updateOrientation.up;
			}
			else if (_jointType == SegmentType.Femoral || _jointType == SegmentType.Calcaneus ||
			         _jointType == SegmentType.Forearm || _jointType == SegmentType.Ulnar ||
			         _jointType == SegmentType.Head)
			{
				axis1 = _parentUpdateOrientation.right;
				axis2 = _parentUpdateOrientation.up;
				axis3 = _updateOrientation.right;
				axis4 = _updateOrientation.up;
			}
			else if (_jointType == SegmentType.Scapula)
			{
				axis1 = _parentUpdateOrientation.up;
				axis2 = _parentUpdateOrientation.right;
				axis3 = _updateOrientation.up;
				axis4 = _updateOrientation.right * leftFactor;
			}
			else if (_jointType == SegmentType.KneeTibial)
			{
				axis1 = _parentUpdateOrientation.forward;
				axis2 = _parentUpdateOrientation.right;
				axis3 = _updateOrientation.forward;
				axis4 = _updateOrientation.right;
			}
			else if (_jointType == SegmentType.Humerus)
			{
				axis1 = _parentUpdateOrientation.forward;
				axis2 = _parentUpdateOrientation.right;
				axis3 = _updateOrientation.forward;
				axis4 = _updateOrientation.right;
			}

			// z is the normalized cross product of axis1 and axis4, and rotating it -90 degrees
			// about each gives the reference vectors first and second. If the two axes are
			// parallel, the cross product is zero and normalizing yields NaN components.
			Vector3 z = Vector3.Normalize(Vector3.Cross(axis1, axis4));
			Quaternion q = NumericsExtension.AngleAxis(-90.0f, axis1);
			Vector3 first = NumericsExtension.MultiplyWithVector(q, z);
			Quaternion q2 = NumericsExtension.AngleAxis(-90.0f, axis4);
			Vector3 second = NumericsExtension.MultiplyWithVector(q2, z);

			float value1;
			float value2;
			float value3;

			if (_jointType == SegmentType.Humerus)
			{
				value1 = -NumericsExtension.SignedAngle(-second, axis3, axis4);
				// Subtracts π/2 from the arccosine in radians and scales by 180/π to get degrees.
				// Perpendicular axes (dot 0) give 0, and a dot of 0.5 gives 60 − 90 = −30 degrees.
				value2 = (float)(57.29578018188477 * (Math.Acos(Vector3.Dot(axis1, axis4)) - Math.PI / 2) * leftFactor);
				value3 = -NumericsExtension.SignedAngle(first, axis2, axis1) * leftFactor;
			}
			else if (_jointType == SegmentType.Scapula)
			{
				value1 = NumericsExtension.SignedAngle(first, axis2, axis1);
				value2 = -NumericsExtension.SignedAngle(-second, axis3, axis4 * leftFactor);
				value3 = (float)(-57.29578018188477 * (Math.Acos(Vector3.Dot(axis1, axis4)) - Math.PI / 2) * leftFactor);
			}
			else if (_jointType == SegmentType.Ulnar)
			{
				// For right-side Ulnar, second becomes z turned 180 degrees about axis1; for
				// left-side Ulnar it is z itself.
				if (leftFactor == 1)
				{
					q2 = NumericsExtension.AngleAxis(180.0f, axis1);
					second = NumericsExtension.MultiplyWithVector(q2, z);
				}
				else
				{
					second = z;
				}
				value1 = NumericsExtension.SignedAngle(first, axis2, axis1);
				value2 = -NumericsExtension.SignedAngle(-second, axis3, axis4 * leftFactor);
				value3 = (float)(-57.29578018188477 * (Math.Acos(Vector3.Dot(axis1, axis4)) - Math.PI / 2) * leftFactor);
			}

			else
			{
				value1 = NumericsExtension.SignedAngle(first, axis2, axis1);
				value2 = NumericsExtension.SignedAngle(-second, axis3, axis4 * leftFactor);
				value3 = (float)(57.29578018188477 * (Math.Acos(Vector3.Dot(axis1, axis4)) - Math.PI / 2) * leftFactor);
			}

			// Y takes value3 and Z takes value2, so the components are not stored in the order
			// computed.
			eulerOutput = new Vector3(value1, value3, value2);

			Vector3 eulerOutputSanitized =
				new Vector3(sanitizeAngle(eulerOutput.X), sanitizeAngle(eulerOutput.Y), sanitizeAngle(eulerOutput.Z));

			return eulerOutputSanitized;
		}

		private float sanitizeAngle(float a)
		{
			// Applies at most one 360-degree shift: 190 becomes -170 and -200 becomes 160, but 600
			// becomes 240 and stays outside the range.
			if (a > 180.0f)
			{
				return a - 360.0f;
			}
			else if (a < -180.0f)
			{
				return a + 360.0f;
			}

			return a;
		}

		[IgnoreMember]
		public override string FriendlyName => "Cross Coordinate System";
	}
}
