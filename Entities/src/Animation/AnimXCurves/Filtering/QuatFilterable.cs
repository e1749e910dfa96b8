/*
 * Quaternion helpers for rotation filtering: ComputeDerivative chains Q_invert and Q_mult to get
 * the rotation from prev to current per time step, and ComputeDerivativeMagnitude turns such a
 * rotation into an angle.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class QuatFilterable
    {
        public static void ComputeDerivative(ref Quaternion dx, Quaternion prev, Quaternion current, Single dt)
        {
            Single feedback1 = 1.0F / dt;

            Quaternion prevInverse = Quaternion.Identity;
            Q_invert(ref prevInverse, ref prev);
            Q_mult(ref dx, ref current, ref prevInverse);
            // With dt = 1 the factor is 1 and the relative rotation is kept; the 1 - 1/dt term
            // keeps an identity delta (W = 1) at W = 1 before normalizing.
            dx.X *= feedback1;
            dx.Y *= feedback1;
            dx.Z *= feedback1;
            dx.W = dx.W * feedback1 + (1.0F - feedback1);
            dx = Quaternion.Normalize(dx);
        }

        //This function should get the dx from the ComputeDerivative output and return what the length of the dx quat would be, to accuratly determine the amount of smoothing
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Single ComputeDerivativeMagnitude(ref Quaternion dx)
        {
            // Rotation angle in radians of a unit quaternion; identity gives 0.
            return 2.0F * (Single)Math.Acos(dx.W);
        }


        public static void Q_invert(ref Quaternion destQuat, ref Quaternion srcQuat)
        {
            // Dividing the conjugate by the squared norm gives a true inverse even for non-unit
            // input.
            Single norm = 1.0F / (srcQuat.X * srcQuat.X + srcQuat.Y * srcQuat.Y + srcQuat.Z * srcQuat.Z + srcQuat.W * srcQuat.W);
            destQuat.X = -srcQuat.X * norm;
            destQuat.Y = -srcQuat.Y * norm;
            destQuat.Z = -srcQuat.Z * norm;
            destQuat.W = srcQuat.W * norm;
        }

        public static void Q_mult(ref Quaternion destQuat, ref Quaternion qLeft, ref Quaternion qRight)
        {
            destQuat = qLeft * qRight;
        }
    }
}
