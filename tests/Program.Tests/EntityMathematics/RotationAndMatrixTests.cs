/*
 * Checks rotation and plane helpers on System.Numerics types with small worked cases:
 * azimuth-vector round trips, look rotations, Euler angles kept near a reference, and plane
 * distance, projection and raycast. Rotations are compared by the angle between them and vectors
 * by distance, so results only need to be close.
 */
using System;
using System.Numerics;
using Entities.Helper;
using EntityMathematics.Extensions;
using Xunit;

namespace Program.Tests.EntityMathematics
{
    public class RotationAndMatrixTests
    {
        static void AssertSameRotation(Quaternion expected, Quaternion actual) =>
            Assert.True(QuaternionExtensions.Angle(expected, actual) < 0.05f, $"{expected} != {actual}");

        static void AssertNear(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"{expected} != {actual}");

        [Fact]
        public void AzimuthVectorRoundTripKeepsSwingAndRoll()
        {
            // A tilt of 40 about an axis between X and Y, then a roll of 30 about Z; the azimuth
            // vector's Z is expected to give back that roll of 30.
            var rotation = NumericsExtension.AngleAxis(40f, new Vector3(1f, 1f, 0f)) * NumericsExtension.Euler(0f, 0f, 30f);

            var azimuth = rotation.RotationToAzimuthVector();
            Assert.Equal(30f, azimuth.Z, 2);
            AssertSameRotation(rotation, azimuth.AzimuthVectorToRotation());

            // The same round trip, with roll measured about X instead of the default axis.
            var alongX = rotation.RotationToAzimuthVector(AzimuthRotation.RollAxis.X_FORWARD);
            AssertSameRotation(rotation, alongX.AzimuthVectorToRotation(AzimuthRotation.RollAxis.X_FORWARD));
        }

        [Fact]
        public void LookRotationTurnsForwardAndUpOntoTheGivenAxes()
        {
            var rotation = QuaternionExtensions.LookRotation(Vector3.UnitX, Vector3.UnitY);
            // Forward X with up Y amounts to a quarter turn about Y: Z goes to X while Y stays
            // put.
            AssertNear(Vector3.UnitX, rotation.MultiplyWithVector(Vector3.UnitZ));
            AssertNear(Vector3.UnitY, rotation.MultiplyWithVector(Vector3.UnitY));
        }

        [Fact]
        public void EulerAnglesWrapTheShortWay()
        {
            // Each component moves by whole turns to lie nearest the first vector: 10 near 350
            // becomes 370, -10 near 10 stays -10, and -180 near 170 becomes 180. So halfway from
            // 350 to 10 is 360, not 180.
            AssertNear(new Vector3(370f, -10f, 180f), Vector3Extensions.NearestEuler(new Vector3(350f, 10f, 170f), new Vector3(10f, -10f, -180f)));
            AssertNear(new Vector3(360f, 0f, 0f), Vector3Extensions.LerpEuler(new Vector3(350f, 0f, 0f), new Vector3(10f, 0f, 0f), 0.5f));
        }

        [Fact]
        public void PlaneDistanceAndProjectionUseTheSignOfD()
        {
            // The plane passes through (0,2,0) facing +Y: (1,5,0) lies 3 above it and projects
            // straight down to (1,2,0), and a ray from (0,5,0) pointing down enters it after 3.
            var plane = PlaneExtensions.MakeAPlane(new Vector3(0f, 2f, 0f), Vector3.UnitY);

            Assert.Equal(3f, plane.Distance(new Vector3(1f, 5f, 0f)), 4);
            AssertNear(new Vector3(1f, 2f, 0f), plane.Project(new Vector3(1f, 5f, 0f)));
            Assert.True(plane.Raycast(new global::EntityMathematics.Ray(new Vector3(0f, 5f, 0f), -Vector3.UnitY), out float enter));
            Assert.Equal(3f, enter, 4);
        }
    }
}
