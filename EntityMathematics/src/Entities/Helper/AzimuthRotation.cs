using System;
using System.Linq;
using EntityMathematics.Extensions;

using Numerics = System.Numerics;
using Mathf = EntityMathematics.Mathf;


namespace Entities.Helper
{
    /// <summary>
    /// Rotation extensions that add roll/pitch/yaw handling with 6 default rotation axes.
    /// Rotations can be converted to azimuth vectors (swing position plus roll around the forward axis), limited, and converted back.
    /// </summary>
    public static class AzimuthRotation
    {
        /// <summary>
        /// defines the 6 default rotations for the rest of the system
        /// </summary>
        public enum RollAxis
        {
            Z_FORWARD,
            Y_FORWARD,
            X_FORWARD,
            Z_REVERSE,
            Y_REVERSE,
            X_REVERSE,

            X = X_FORWARD
        }

        //define all 3 x 2 rotations
        private static Numerics.Quaternion ForwardZ = Numerics.Quaternion.Identity;
        /// <summary>
        /// Each base rotation maps Z onto its forward axis and Y onto the matching GetCoAxis value;
        /// GetAxis, GetCoAxis and these rotations have to stay consistent for the same enum member.
        /// </summary>
        private static Numerics.Quaternion ForwardY = QuaternionExtensions.LookRotation(Numerics.Vector3.UnitY, Numerics.Vector3.UnitX);
        private static Numerics.Quaternion ForwardX = QuaternionExtensions.LookRotation(Numerics.Vector3.UnitX, Numerics.Vector3.UnitZ);

        private static Numerics.Quaternion ForwardZminus = QuaternionExtensions.LookRotation(-Numerics.Vector3.UnitZ, -Numerics.Vector3.UnitY);
        private static Numerics.Quaternion ForwardYminus = QuaternionExtensions.LookRotation(-Numerics.Vector3.UnitY, -Numerics.Vector3.UnitX);
        private static Numerics.Quaternion ForwardXminus = QuaternionExtensions.LookRotation(-Numerics.Vector3.UnitX, -Numerics.Vector3.UnitZ);

        //define the INVERSE rotations for always working
        private static Numerics.Quaternion ForwardZInverse = Numerics.Quaternion.Inverse(ForwardZ);
        private static Numerics.Quaternion ForwardYInverse = Numerics.Quaternion.Inverse(ForwardY);
        private static Numerics.Quaternion ForwardXInverse = Numerics.Quaternion.Inverse(ForwardX);

        private static Numerics.Quaternion ForwardZminusInverse = Numerics.Quaternion.Inverse(ForwardZminus);
        private static Numerics.Quaternion ForwardYminusInverse = Numerics.Quaternion.Inverse(ForwardYminus);
        private static Numerics.Quaternion ForwardXminusInverse = Numerics.Quaternion.Inverse(ForwardXminus);

        /// <summary>
        /// returns the RollAxis forward axis
        /// </summary>
        public static Numerics.Vector3 GetAxis(RollAxis axis)
        {
            switch (axis)
            {
                case RollAxis.Z_FORWARD: return Numerics.Vector3.UnitZ;
                case RollAxis.Y_FORWARD: return Numerics.Vector3.UnitY;
                case RollAxis.X_FORWARD: return Numerics.Vector3.UnitX;

                case RollAxis.Z_REVERSE: return -Numerics.Vector3.UnitZ;
                case RollAxis.Y_REVERSE: return -Numerics.Vector3.UnitY;
                case RollAxis.X_REVERSE: return -Numerics.Vector3.UnitX;
            }
            // Values outside the enum fall back to the Z-forward settings, the same as in the
            // other lookups.
            return Numerics.Vector3.UnitZ;
        }

        /// <summary>
        /// returns the CO-FORWARD Axis
        /// </summary>
        public static Numerics.Vector3 GetCoAxis(RollAxis axis)
        {
            switch (axis)
            {
                case RollAxis.Z_FORWARD: return Numerics.Vector3.UnitY;
                case RollAxis.Y_FORWARD: return Numerics.Vector3.UnitX;
                case RollAxis.X_FORWARD: return Numerics.Vector3.UnitZ;

                case RollAxis.Z_REVERSE: return -Numerics.Vector3.UnitY;
                case RollAxis.Y_REVERSE: return -Numerics.Vector3.UnitX;
                case RollAxis.X_REVERSE: return -Numerics.Vector3.UnitZ;
            }
            return Numerics.Vector3.UnitY;
        }

        /// <summary>
        /// returns the ROTATION of the rollaxis (that also defines which up is for that axis)
        /// </summary>
        public static Numerics.Quaternion GetRotation(RollAxis axis)
        {
            switch (axis)
            {
                case RollAxis.Z_FORWARD: return ForwardZ;
                case RollAxis.Y_FORWARD: return ForwardY;
                case RollAxis.X_FORWARD: return ForwardX;

                case RollAxis.Z_REVERSE: return ForwardZminus;
                case RollAxis.Y_REVERSE: return ForwardYminus;
                case RollAxis.X_REVERSE: return ForwardXminus;
            }
            return ForwardZ;
        }


        /// <summary>
        /// returns the INVERSE ROTATION for the rollaxis (that also defines which up is for that axis)
        /// </summary>
        public static Numerics.Quaternion GetInverseRotation(RollAxis axis)
        {
            switch (axis)
            {
                case RollAxis.Z_FORWARD: return ForwardZInverse;
                case RollAxis.Y_FORWARD: return ForwardYInverse;
                case RollAxis.X_FORWARD: return ForwardXInverse;

                case RollAxis.Z_REVERSE: return ForwardZminusInverse;
                case RollAxis.Y_REVERSE: return ForwardYminusInverse;
                case RollAxis.X_REVERSE: return ForwardXminusInverse;
            }
            return ForwardZInverse;
        }

        #region helper functions

        /// <summary>
        /// applies the limits to the quaternion, keeping the roll angle constant around the axis pivot
        /// </summary>
        public static Numerics.Quaternion ApplyLimits(this Numerics.Quaternion quaternion, Numerics.Vector3 Min, Numerics.Vector3 Max, RollAxis axis)
        {
            //convert the rotation into arccosine azimuth angles
            var azimuths = quaternion.RotationToAzimuthVector(axis);

            //clamp the rotation to be within the limits as a cylinderical coordinate
            var azimuthsOut = azimuths.ArcClamp(Min, Max);

            //convert the azimuths BACK to rotation and finally return the new roll (preserved)
            return azimuthsOut.AzimuthVectorToRotation(axis);
        }

        /// <summary>
        /// applies the limits and stores the redueced limits findable in the "inQuaternion". is the inv(quaternion) * outQuaternion
        /// </summary>
        public static Numerics.Quaternion ApplyLimits(this Numerics.Quaternion quaternion, ref Numerics.Quaternion inQuaternion, Numerics.Vector3 Min, Numerics.Vector3 Max, RollAxis axis)
        {
            // Clamping is done on the local rotation alone; inQuaternion is only used afterwards
            // to express the change in its frame.
            var quatOut = quaternion.ApplyLimits(Min, Max, axis);
            var postMul = inQuaternion * quaternion;
            var preMul = inQuaternion * quatOut;
            // delta is the world-space change that takes the unclamped composed rotation to the
            // clamped one.
            var delta = preMul * Numerics.Quaternion.Inverse(postMul);
            // The applied correction is premultiplied into inQuaternion, so inQuaternion *
            // quaternion now equals inQuaternion * quatOut and the stored parent rotation absorbs
            // the removed part.
            inQuaternion = delta * inQuaternion;
            return quatOut;
            
        }





        /// <summary>
        /// converts a rotation to an azimuth describing the generalized-non-gimbal-lock and position in 3D space, where the xy axis is the elevation axiss and the Z is pitch up/down
        /// </summary>
        /// <param name="rotation">the rotation to convert to a vector3</param>
        /// <returns>the resulting Vector3.unitZ -> Rotation</returns>
        public static Numerics.Vector3 RotationToAzimuthVector(this Numerics.Quaternion rotation)
        {
            var k = rotation.MultiplyWithVector(Numerics.Vector3.UnitZ);
            var sigma = Numerics.Vector3.UnitZ.Angle(k);

            // When the forward axis has not moved, sigma is 0 and the XY direction is undefined,
            // so the swing is zero instead of normalizing a zero vector. The swing length equals
            // the swing angle, so the vector's length encodes the angle and its direction encodes
            // where it points.
            Numerics.Vector2 a = sigma > 0 ? Numerics.Vector2.Normalize(new Numerics.Vector2(k.X, k.Y)) * sigma : Numerics.Vector2.Zero;

            // The cross product is the axis that rotates k back onto forward; rotating by sigma
            // around it removes the swing and leaves only the roll, which is read off the rotated
            // up vector.
            var axis = Numerics.Vector3.Cross(k, Numerics.Vector3.UnitZ);
            // The order matters: the undo rotation is applied after the original rotation, in
            // world space.
            var newUp = (NumericsExtension.AngleAxis(sigma, axis) * rotation).MultiplyWithVector(Numerics.Vector3.UnitY);

            // The signed angle measured around the forward axis gives the roll with its direction;
            // an unsigned angle would lose the sign.
            float mag = Numerics.Vector3.UnitY.SignedAngle(newUp, Numerics.Vector3.UnitZ);

            return new Numerics.Vector3(a.X, a.Y, mag);
        }


        /// <summary>
        /// converts a rotation to an azimuth describing the generalized-non-gimbal-lock and position in 3D space, where the xy axis is the elevation axiss and the Z is pitch up/down
        /// </summary>
        /// <param name="rotation">the rotation to convert to a vector3</param>
        /// <param name="forward">the axis to use as the forward direction</param>
        /// <param name="upward">the axis to use as the upward direction</param>
        /// <returns>the resulting Vector3.unitZ -> Rotation</returns>
        public static Numerics.Vector3 RotationToAzimuthVector(this Numerics.Quaternion rotation, Numerics.Vector3 FORWARD, Numerics.Vector3 UPWARD)
        {
            var k = rotation.MultiplyWithVector(FORWARD);
            var sigma = FORWARD.Angle(k);

            var axis = Numerics.Vector3.Cross(k, FORWARD);
            var newUp = (NumericsExtension.AngleAxis(sigma, axis) * rotation).MultiplyWithVector(UPWARD);

            float mag = UPWARD.SignedAngle(newUp, FORWARD); //rotate to forward

            // k is brought into the frame of the chosen forward axis so that its X and Y are swing
            // components in that frame. For Z forward with Y up this is the identity.
            var plane3unitVec = Numerics.Quaternion.Inverse(QuaternionExtensions.LookRotation(FORWARD, UPWARD)).MultiplyWithVector(k); // find position on forward plane component


            var sinTheta = sigma > 0 ? Numerics.Vector2.Normalize(new Numerics.Vector2(plane3unitVec.X, plane3unitVec.Y)) * sigma : Numerics.Vector2.Zero; 
            return new Numerics.Vector3(sinTheta.X, sinTheta.Y, mag);
        }


        /// <summary>
        /// converts a rotation to an azimuth describing the generalized-non-gimbal-lock and position in 3D space, where the xy axis is the elevation axiss and the Z is pitch up/down
        /// </summary>
        /// <param name="rotation">the rotation to convert to a vector3</param>
        /// <param name="fwd">defines the forward axis of rotation (for z up or y up etc.)</param>
        /// <returns>the resulting Vector3.unitZ -> Rotation</returns>
        public static Numerics.Vector3 RotationToAzimuthVector(this Numerics.Quaternion rotation, RollAxis fwd)
        {
            var forward = GetAxis(fwd);
            var upwards = GetCoAxis(fwd);
            var inverseFwd = GetInverseRotation(fwd);


            var k = rotation.MultiplyWithVector(forward);
            var sigma = forward.Angle(k);

            var axis = Numerics.Vector3.Cross(k, forward);
            var newUp = (NumericsExtension.AngleAxis(sigma, axis) * rotation).MultiplyWithVector(upwards);

            float mag = upwards.SignedAngle(newUp, forward); //rotate to forward

            // This uses the cached inverse from GetInverseRotation instead of building
            // LookRotation on every call, so the results agree with AzimuthVectorToRotation for
            // the same RollAxis.
            var plane3unitVec = inverseFwd.MultiplyWithVector(k); // find position on forward plane component


            var a = sigma > 0 ? Numerics.Vector2.Normalize(new Numerics.Vector2(plane3unitVec.X, plane3unitVec.Y)) * sigma : Numerics.Vector2.Zero;
            return new Numerics.Vector3(a.X, a.Y, mag);
        }











        /// <summary>
        /// Get the unit azimuthal position on the unit sphere given unit azimuth vector
        /// </summary>
        public static Numerics.Vector2 AzimuthalPosition(this Numerics.Vector3 vector)
        {
            var normalized = Numerics.Vector3.Normalize(vector);
            // This variant always measures against Z, whatever RollAxis is in use elsewhere.
            var sigma = Numerics.Vector3.UnitZ.Angle(normalized);

            return sigma > 0 ? Numerics.Vector2.Normalize(new Numerics.Vector2(normalized.X, normalized.Y)) * sigma : Numerics.Vector2.Zero;
        }

        /// <summary>
        /// Gets the UNIT azimuthal position on the sphere that is produced by the rotation
        /// </summary>
        public static Numerics.Vector2 AzimuthalPosition(this Numerics.Quaternion rot)
        {
            return AzimuthalPosition(rot.MultiplyWithVector(Numerics.Vector3.UnitZ));
        }



        /// <summary>
        /// get the roll around the specified vertical axis relative to world coordinates
        /// </summary>
        /// <param name="fwd">the forward axis on which to return the roll value</param>
        public static float Roll(this Numerics.Quaternion rotation, RollAxis fwd)
        {
            var forward = GetAxis(fwd);
            var upwards = GetCoAxis(fwd);

            var k = rotation.MultiplyWithVector(forward);
            var sigma = forward.Angle(k);

            var axis = Numerics.Vector3.Cross(k, forward);
            var newUp = (NumericsExtension.AngleAxis(sigma, axis) * rotation).MultiplyWithVector(upwards);

            float mag = upwards.SignedAngle(newUp, forward); //rotate to forward

            return mag;
        }


        /// <summary>
        /// get the roll around upwards vertical axis relative to world coordinates
        /// </summary>
        public static float Roll(this Numerics.Quaternion rotation, Numerics.Vector3 forward, Numerics.Vector3 upward)
        {
            var k = rotation.MultiplyWithVector(forward);
            var sigma = forward.Angle(k);

            var axis = Numerics.Vector3.Cross(k, forward);
            var newUp = (NumericsExtension.AngleAxis(sigma, axis) * rotation).MultiplyWithVector(upward);

            float mag = upward.SignedAngle(newUp, forward); //rotate to forward

            return mag;
        }






        /// <summary>
        /// converts the vector into the respecitve rotation with respect to the Unit Vector3.UnitZ = position / Vector3.UnitY = elevatino
        /// </summary>
        public static Numerics.Quaternion AzimuthVectorToRotation(this Numerics.Vector3 vector)
        {
            // A zero swing gives a zero axis, and the angle is then zero as well, so the result is
            // only the roll.
            var axis = Numerics.Vector3.Cross(Numerics.Vector3.UnitZ, new Numerics.Vector3(vector.X, vector.Y, 0));
            var angle = new Numerics.Vector2(vector.X, vector.Y).Magnitude();

            var roll = vector.Z;

            // The roll about Z is applied before the swing, the reverse of the extraction order,
            // so that a rotation sent through RotationToAzimuthVector and back comes out the same.
            return NumericsExtension.AngleAxis(angle, axis) * NumericsExtension.Euler(0, 0, roll);
        }



        /// <summary>
        /// converts the vector into the respecitve rotation with respect to the forward and updwards axis
        /// </summary>
        public static Numerics.Quaternion AzimuthVectorToRotation(this Numerics.Vector3 vector, Numerics.Vector3 FORWARD, Numerics.Vector3 UPWARD)
        {
            var rot = QuaternionExtensions.LookRotation(FORWARD,UPWARD);
            var axis = Numerics.Vector3.Cross(FORWARD, (rot).MultiplyWithVector(new Numerics.Vector3(vector.X,vector.Y,0)));
            var angle = new Numerics.Vector2(vector.X, vector.Y).Magnitude();

            var roll = FORWARD*vector.Z;

            return NumericsExtension.AngleAxis(angle, axis) * NumericsExtension.Euler(roll);
        }

        /// <summary>
        /// converts the vector into the respecitve rotation with respect to the forward and updwards axis (based on the RollAxis enum provided)
        /// </summary>
        public static Numerics.Quaternion AzimuthVectorToRotation(this Numerics.Vector3 vector, RollAxis fwd)
        {
            var forward = GetAxis(fwd);
            var roto = GetRotation(fwd);
            // The XY swing is mapped into world space with the RollAxis rotation before the cross
            // product, so it mirrors the inverse rotation used in RotationToAzimuthVector. The
            // resulting axis is perpendicular to both forward and the swing direction.
            var axis = Numerics.Vector3.Cross(forward, (roto).MultiplyWithVector(new Numerics.Vector3(vector.X, vector.Y, 0)));
            var angle = new Numerics.Vector2(vector.X, vector.Y).Magnitude();

            // The roll is applied around the forward axis first and the swing second, reversing
            // the decomposition in RotationToAzimuthVector.
            var roll = forward * vector.Z;

            return NumericsExtension.AngleAxis(angle, axis) * NumericsExtension.Euler(roll);
        }


        /// <summary>
        /// converts the azimuthal vector into the direction -> which is the same as AzimuthalPosition But with Z-UP
        /// </summary>
        public static Numerics.Vector3 DirectionOfAzimuthalPosition(this Numerics.Vector3 vector)
        {
            var axis = Numerics.Vector3.Cross(Numerics.Vector3.UnitZ, new Numerics.Vector3(vector.X, vector.Y, 0));
            var angle = new Numerics.Vector2(vector.X, vector.Y).Magnitude();

            // Sending Z through the swing alone, without the roll, turns a swing vector back into
            // the direction it points to.
            return (NumericsExtension.AngleAxis(angle, axis)).MultiplyWithVector(Numerics.Vector3.UnitZ);
        }




        /// <summary>
        /// clamps the vector between max and min dimensionally
        /// </summary>
        public static Numerics.Vector3 BoxClamp(this Numerics.Vector3 vector, Numerics.Vector3 min, Numerics.Vector3 max)
        {
            return new Numerics.Vector3(Mathf.Clamp(vector.X, min.X, max.X), Mathf.Clamp(vector.Y, min.Y, max.Y), Mathf.Clamp(vector.Z, min.Z, max.Z));
        }

        /// <summary>
        /// clamps the *surface coordinate of the vector arc-axis-angle* between min and max radially
        /// </summary>
        public static Numerics.Vector3 ArcClamp(this Numerics.Vector3 vector, Numerics.Vector3 min, Numerics.Vector3 max)
        {
            Numerics.Vector3 mag = Numerics.Vector3.Zero; // which limit we must use for the magnitude

            //determine max for the angle clamping
            mag.X = vector.X < 0 ? min.X : max.X;
            mag.Y = vector.Y < 0 ? min.Y : max.Y;
            mag.Z = vector.Z < 0 ? min.Z : max.Z;

            // normalized magnitudes
            var normalized = vector;
            // A zero limit is skipped instead of divided by, so that component keeps its raw value
            // and still counts toward the length.
            if (mag.X != 0) normalized.X /= mag.X;
            if (mag.Y != 0) normalized.Y /= mag.Y;
            // Only X and Y measure the swing, so Z is dropped here to keep the twist out of the
            // length that is tested against 1.
            normalized.Z = 0.0f; //remove the twist from the magnitue

            //reduce the rotation to remove the extra magnitudes (introduced by axis rotation, so the magnituge > desired ==> reduce)
            var mangleMag = normalized.Magnitude();

            //clamp the twist
            vector.Z = Mathf.Clamp(vector.Z, min.Z, max.Z);

            // A normalized length below 1 means the swing is already inside the ellipse spanned by
            // the quadrant limits, so only the twist is clamped.
            if (mangleMag < 1)
            {
                //this vector is already within boundaries, so just return it
                return vector;
            }
            else
            {
                //little trick that finds the closest coordinates -> iterative solver used
                int pInd = 100;
                Numerics.Vector2 v2 = Numerics.Vector2.Normalize(new Numerics.Vector2(normalized.X, normalized.Y));
                var original = new Numerics.Vector2(vector.X, vector.Y);
                // Scaling a unit direction by the per-quadrant limits gives a point on the limit
                // ellipse; with limits 30 and 60, direction (0.6, 0.8) lands at (18, 48).
                var clamped = new Numerics.Vector2(v2.X * mag.X, v2.Y * mag.Y);

                var lastLenSq = (original - clamped).LengthSquared();
                var spiralSpeed = 10.0f; //degrees

                // Each pass rotates the candidate by spiralSpeed degrees on the unit circle and
                // rescales it per axis; when the distance to the original grows, the step halves
                // and reverses. The loop stops after 100 passes or once the step falls below
                // 0.001, so the result is the nearest boundary point only to within that step.
                while (pInd > 0 && Math.Abs(spiralSpeed) > 0.001f) //for exact results
                {
                    //spiral
                    var newPoint = (NumericsExtension.AngleAxis(spiralSpeed, Numerics.Vector3.UnitZ)).MultiplyWithVector(new Numerics.Vector3(v2.X, v2.Y, 0));
                    clamped = new Numerics.Vector2(newPoint.X * mag.X, newPoint.Y * mag.Y);
                    var newLen = (original - clamped).LengthSquared();

                    if (newLen > lastLenSq)
                    {
                        spiralSpeed *= -0.5f;
                    }

                    v2 = new Numerics.Vector2(newPoint.X, newPoint.Y);
                    lastLenSq = newLen;

                    pInd--;
                }

                vector.X = v2.X * mag.X;
                vector.Y = v2.Y * mag.Y;
                return vector;
            }
        }




        /// <summary>
        /// Calculates the world rotation difference from one orientation to the other. Represents a RELATIVE change in world space orientation.
        /// </summary>
        public static Numerics.Quaternion WorldRotation(Numerics.Quaternion from, Numerics.Quaternion to)
        {
            // Premultiplying by the inverse gives a world-frame delta, so delta * from equals to.
            return to * Numerics.Quaternion.Inverse(from);
        }




        /// <summary>
        /// removes the part of the rotation that moves the given axis, keeping only the twist around it
        /// </summary>
        public static Numerics.Quaternion Project(this Numerics.Quaternion R, Numerics.Vector3 axis)
        {
            var K = R.MultiplyWithVector(axis);
            // The shortest rotation from the moved axis back to the original, applied after R,
            // cancels the swing. What remains keeps the axis fixed, so it is a pure twist around
            // it. Normalize limits floating-point drift.
            var Rdelta = K.FromToRotation(axis);
            return Numerics.Quaternion.Normalize(Rdelta * R);
        }
        #endregion
    }
}
