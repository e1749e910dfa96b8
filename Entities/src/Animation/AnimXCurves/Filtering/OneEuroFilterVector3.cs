using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// One-euro filter for 2D points. The cutoff rises with the filtered speed, so slow motion is
    /// smoothed hard and fast motion lags less.
    /// </summary>
    internal sealed class OneEuroFilterVector2
    {
        private const Single DCutOff = 1.0F;

        public Single beta { get; set; }
        public Single minCutoff { get; set; }

        //last t, filtered x, filtered derivative
        private (Single t, Vector2 hatx, Vector2 d) prev;

        public Vector2 Step(Single t, Vector2 x)
        {
            Single dt = t - prev.t;
            // Time steps under 1e-5 return the last output unchanged. This also covers repeated or
            // backwards timestamps and avoids dividing by a near-zero dt.
            if (dt < 0.00001f)
                return prev.hatx;
            // The filtered derivative of the signal.
            var dHatx = (x - prev.hatx) / dt;

            var alpha_dhatx = Alpha(dt, DCutOff);

            // the blend between the last and current frames derivative values
            var dx = Vector2.Lerp(prev.d, dHatx, alpha_dhatx);


            // The filtered signal.
            // The default cutoff value. We don't want to expose it as a parameter
            // in the filter. If we wanted, we would better let users reduce
            // high-frequency jitter by adjusting minCutoff instead.


            var cutoff = minCutoff + beta * dx.Length();

            // beta scales how much speed widens the cutoff. With beta = 0 the filter is a plain
            // low-pass at minCutoff.
            var alpha = Alpha(dt, cutoff);
            var hatx = Vector2.Lerp(prev.hatx, x, alpha);

            prev = (t, hatx, dx);
            return hatx;
        }

        /// <summary>
        /// Smoothing factor in (0, 1) for a cutoff in Hz and a step in seconds. For example, cutoff
        /// 1 and dt 1/60 give r ≈ 0.105 and alpha ≈ 0.095, so about 9.5% of the new sample is
        /// taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Single Alpha(Single t_e, Single cutoff)
        {
            Single M_2PI_TIMES_CUTOFF = 2F * MathF.PI * cutoff;
            var r = M_2PI_TIMES_CUTOFF * t_e;
            return r / (r + 1.0F);
        }
    }

    /// <summary>
    /// One-euro filter for 3D values. It works on values multiplied by scale, so beta acts on
    /// scaled speeds, and it divides the result back before returning.
    /// </summary>
    public sealed class OneEuroFilterVector3
    {
        private Boolean _firstTime;

        private const Single DCutOff = 1.0F;

        public Single scale { get; set; } = 100;
        public Single beta { get; set; }
        public Single minCutoff { get; set; }

        /// <summary>
        /// scale must be non-zero, because every output is divided by it.
        /// </summary>
        public OneEuroFilterVector3(Single minCutoff, Single beta, Single scale)
        {
            _firstTime = true;
            this.beta = beta;
            this.minCutoff = minCutoff;
            this.scale = scale;
        }

        //last t, scaled x, filtered filtered derivate
        private (Single t, Vector3 x, Vector3 dx) prev;

        /// <summary>
        /// Takes absolute timestamps. Filter takes time deltas instead. Both share prev, so the two
        /// should not be mixed on one instance.
        /// </summary>
        public Vector3 Step(Single t, Vector3 xRaw)
        {
            var x = scale * xRaw;

            Single dt = t - prev.t;
            if (dt < 0.00001f)
                return prev.x / scale;
            // The filtered derivative of the signal.
            var del = (x - prev.x) / dt;

            var alpha_del = Alpha(dt, DCutOff);

            // the blend between the last and current frames derivative values
            var dx = Vector3.Lerp(prev.dx, del, alpha_del);


            // The filtered signal.
            // The default cutoff value. We don't want to expose it as a parameter
            // in the filter. If we wanted, we would better let users reduce
            // high-frequency jitter by adjusting minCutoff instead.


            var cutoff = minCutoff + beta * dx.Length();

            var alpha = Alpha(dt, cutoff);
            var xFiltered = Vector3.Lerp(prev.x, x, alpha);

            prev = (t, xFiltered, dx);
            return xFiltered / scale;
        }

        /// <summary>
        /// The first call passes the input through unchanged and only seeds the state. Later calls
        /// advance an internal clock by dt.
        /// </summary>
        public Vector3 Filter(Vector3 xRaw, float dt)
        {
            if (_firstTime)
            {
                _firstTime = false;
                prev = (0, scale * xRaw, xRaw);
                return xRaw;
            }

            var t = prev.t + dt;  // [INTERNAL CURVE TIME]

            var x = scale * xRaw; // multiply input values so filter works on bigger values

            // The clock is advanced before this check, but prev is not stored when returning
            // early, so tiny steps do not move the filter's time.
            if (dt < 0.00001f) return prev.x / scale; // resulting time step too small

            // The filtered derivative of the signal.
            var del = (x - prev.x) / dt;

            var alpha_del = Alpha(dt, DCutOff); // calculate weight for filter blending

            // the blend between the last and current frames derivative values
            var dx = Vector3.Lerp(prev.dx, del, alpha_del);

            // The filtered signal.
            // The default cutoff value. We don't want to expose it as a parameter
            // in the filter. If we wanted, we would better let users reduce
            // high-frequency jitter by adjusting minCutoff instead.

            var cutoff = minCutoff + beta * dx.Length();

            var alpha = Alpha(dt, cutoff);

            var xFiltered = Vector3.Lerp(prev.x, x, alpha);

            prev = (t, xFiltered, dx);
            return xFiltered / scale;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Single Alpha(Single t_e, Single cutoff)
        {
            var M_2PI_TIMES_CUTOFF = 2f * MathF.PI * cutoff;
            var r = M_2PI_TIMES_CUTOFF * t_e;
            return r / (r + 1.0F);
        }
    }
}
