/*
 * Advances a simple rigid body by one fixed step per Handle call. Each step integrates position
 * from Velocity and pushes the body back above the y = 0 plane when its collider's lowest point
 * touches or crosses it. It then applies averaged position corrections and averaged force and
 * torque impulses before turning the rotation, damping both velocities and adding gravity.
 * AddForce, AddTorque and Intersection only queue input, which the next Handle consumes and
 * clears.
 */
using MessagePack;
using Entities.Pipeline.Passes;
using System.Collections.Generic;

using System;
using Entities.Helper;

using EntityMathematics;
using EntityMathematics.Extensions;

using EntityTypes.ExposedDetails.Attributes;
using System.Numerics;

using EntityTypes.Animation.Attributes;

using Entities.Components.Physics;

namespace Entities.Components
{
	public class RigidBodyComponent : EntityComponent
	{
		[Key("mass"), ExposedProperty("Mass")]
		public float Mass = 1f;
		[Key("bounce"), ExposedProperty("Bounce")]
		public float Bounce = 0.5f;
		[Key("lineardamp"), ExposedProperty("Linear Damping")]
		public float LinearDamp = 0.01f;
		[Key("angulardamp"), ExposedProperty("Angular Damping")]
		public float AngularDamp = 0.02f;
		[Key("position"), ExposedProperty("Position")]
		public Vector3 Position = new Vector3();
		[Key("rotation"), ExposedProperty("Rotation")]
		public Quaternion Rotation = new Quaternion();
		[Key("velocity"), ExposedProperty("Velocity")]
		public Vector3 Velocity = new Vector3();
		[Key("angularvelocity"), ExposedProperty("Angular Velocity")]
		public Vector3 AngularVelocity = new Vector3();
		/// <summary>
		/// The body's centre is the entity's transform position, so it needs a live entity and
		/// reflects whatever was last written to the transform.
		/// </summary>
		[IgnoreMember]
		private Vector3 COM => entity.transform.position;

		[IgnoreMember]
		public override string FriendlyName
		{
			get
			{
				return "RigidBody";
			}
		}

		[IgnoreMember]
		public const float G = -9.89f;

        /// <summary>
        /// bias weights this force in the averaging done by SumForces; the queued sum is applied
        /// and cleared on the next Handle.
        /// </summary>
        public void AddForce(Vector3 strength, float bias = 1f)
		{
			Vector4 f = new Vector4(strength.X, strength.Y, strength.Z, bias);
			forceSum += f;
		}
		public void AddTorque(Vector3 strength, float bias = 1f)
		{
			Vector4 t = new Vector4(strength.X, strength.Y, strength.Z, bias);
			torqueSum += t;
		}

        [IgnoreMember]
		private Vector4 forceSum = new Vector4();
        [IgnoreMember]
		private Vector4 torqueSum = new Vector4();

        public struct Force
        {
            public Vector3 point;
            public Vector3 strength;
            public float friction;

            public Force(Vector3 point, Vector3 strength, float friction = 0.5f)
            {
                this.friction = friction;
                this.point = point;
                this.strength = strength;
            }
        }
        [IgnoreMember]
        private float previoustime = 0f;
        [IgnoreMember]
        private float deltaTime = 0.0166f;

        [IgnoreMember]
        private List<Ray> intersections = new List<Ray>();
        public void Intersection(Vector3 position, Vector3 direction, float friction = 0.5f)
        {
            this.intersections.Add(new Ray(position, direction));
        }
        /// <summary>
        /// Each contact ray places the body on the line from the old centre to the ray's end, at
        /// the old centre-to-start distance from that end; with the centre at y 0.4, a contact at y
        /// -0.1 and direction (0, 0.1, 0), the new centre is y 0.5. Corrected positions are
        /// averaged, and the shift also becomes velocity over deltaTime, here 0.1 * 60 = 6 upward.
        /// </summary>
        private void SolveIntersections()
        {
            var workingPos = this.COM;
            var posSum = Vector4.Zero;
            var rotSum = Quaternion.Identity;
            var count = 0;

            foreach (var inter in this.intersections)
            {
                var origin = inter.position - workingPos;
                var target = inter.position + inter.direction;
                var targetOrigin = target - workingPos;
                var magOfOrigin = origin.Length();
                var newTarget = target - Vector3.Normalize(targetOrigin) * magOfOrigin;

                posSum += new Vector4(newTarget.X, newTarget.Y, newTarget.Z, 1f);

                var angle = origin.Angle(targetOrigin);
                if (angle > float.Epsilon)
                {
                    Vector3 axis = Vector3.Normalize(Vector3.Cross(origin, targetOrigin));
                    var newRot = origin.FromToRotation(targetOrigin);
                    // Running average: the first rotating contact gets weight 1 and replaces the
                    // identity, the second gets 1/2, and so on.
                    rotSum = Quaternion.Lerp(rotSum, newRot, 1f / ++count);
                }
            }

            if (posSum.W > 0f)
            {
                var correctPosition = new Vector3(posSum.X, posSum.Y, posSum.Z) / posSum.W;
                this.Velocity += (correctPosition - workingPos) / deltaTime;
                this.Position = correctPosition;
            }

            // With no rotating contacts rotSum stays identity, whose X, Y and Z are zero, so
            // nothing is added.
            if (rotSum.W > 0f)
            {
                var correctRot = new Vector3(rotSum.X, rotSum.Y, rotSum.Z) / deltaTime;
                this.AngularVelocity += correctRot;
            }

            intersections.Clear();
        }
        private void SumForces()
        {
            // Strengths are divided by the summed bias, so queued forces (0, 3, 0) and (0, 1, 0)
            // with bias 1 add (0, 2, 0) to Velocity directly, with no mass or deltaTime factor; a
            // summed bias of zero or less drops the whole batch.
            var correctVelocity = this.forceSum.W > 0f ? new Vector3(forceSum.X, forceSum.Y, forceSum.Z) / forceSum.W : Vector3.Zero;
            var correctRotation = this.torqueSum.W > 0f ? new Vector3(torqueSum.X, torqueSum.Y, torqueSum.Z) / torqueSum.W : Vector3.Zero;
            this.Velocity += correctVelocity;
            this.AngularVelocity += correctRotation;

            this.forceSum = Vector4.Zero;
            this.torqueSum = Vector4.Zero;
        }
        public void Handle(float time)
		{

			// Handle dereferences entity and its transform, so it needs both set.
			this.Position = entity.transform.position;
			this.Rotation = entity.transform.rotation;

			if (previoustime + 1f < time) previoustime = time - 0.01f;

			this.deltaTime = time - this.previoustime;
			// Each step uses a fixed 1/60, which the velocity integration and the gravity term
			// below rely on.
			this.deltaTime = 1f / 60f;

			this.Position += this.Velocity * this.deltaTime;
			// Written before the collider query so LowestPoint and COM see the moved position.
			entity.transform.position = this.Position;
			entity.transform.rotation = this.Rotation;

			ICollider c = entity.GetComponentWithInterface<ICollider>();
			if (c != null)
			{
				Vector3 lowest = c.LowestPoint();
				if (lowest.Y <= 0)
				{
					// Falling at -2 with Bounce 0.5 queues an upward 3, leaving +1 after
					// SumForces, on top of the push-out velocity from the intersection.
					this.AddForce(new Vector3(0f, Math.Abs(this.Velocity.Y) * (1f + Bounce), 0f));
					this.Intersection(lowest, new Vector3(0, -lowest.Y, 0));
				}
			}

			this.SolveIntersections();
			this.SumForces();

			var angularVelocityStep = this.AngularVelocity * this.deltaTime;
			if (this.AngularVelocity.Length() > 0)
			{
				// Small-angle rotation built from AngularVelocity * deltaTime and normalized,
				// applied in front of the current rotation.
				Quaternion result = Quaternion.Normalize(new Quaternion(angularVelocityStep.X, angularVelocityStep.Y, angularVelocityStep.Z, 1f));
				this.Rotation = result * this.Rotation;
			}

			entity.transform.position = this.Position;
			entity.transform.rotation = this.Rotation;
			this.Velocity *= (1f - LinearDamp);
			// Gravity is added after damping, so this step's -9.89 / 60 ≈ -0.165 is not damped
			// until the next call.
			this.Velocity.Y += RigidBodyComponent.G * this.deltaTime;

			this.AngularVelocity *= 1f - AngularDamp;
		}
	}
}
