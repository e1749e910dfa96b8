/*
 * Adaptive low-pass smoothing for floats and quaternions. Each step estimates the rate of change,
 * smooths that estimate with a fixed 1 Hz cutoff, and raises the value cutoff by beta times the
 * smoothed speed, so slow motion is smoothed heavily while fast motion follows with less lag.
 * OneEuroFilter keeps its own previous time, value and derivative; OneEuroFilterQuat keeps them in
 * two LowPassFilterQuat instances that slerp toward each new sample.
 */
using System;
using System.Numerics;

using EntityMathematics;

using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// One euro filter implementation for single float values,
    /// class currently does not support quaternion filtering.
    /// </summary>
    public sealed class OneEuroFilter
    {
        private bool _firstTime;

        private const float D_CUT_OFF = 1.0f;

        /// <summary>
        /// Previous timestamp, filtered value and smoothed derivative; all zero until the first
        /// update.
        /// </summary>
        private (float T, float X, float DX) _prev;

        /// <summary>
        /// Speed coefficient applied to the derivative magnitude.
        /// </summary>
        public float Beta
        {
            get;
            set;
        }

        /// <summary>
        /// Minimum allowed cutoff frequency, lower value correlates to more smoothing
        /// </summary>
        public float MinCutoff
        {
            get;
            set;
        }

        /// <summary>
        /// Creates new filter instance with given cutoff frequency.
        /// </summary>
        public OneEuroFilter(float minCutoff, float beta)
        {
            _firstTime = true;
            Beta = beta;
            MinCutoff = minCutoff;
        }

        /// <summary>
        /// Calculates filtered value for a single <see cref="float"/>. Used for timestamp history.
        /// </summary>
        /// <param name="t">Current time in seconds</param>
        /// <param name="x">Value to filter</param>
        /// <returns>Filtered <see cref="float"/></returns>
        public float Step(float t, float x)
        {
            // Uses absolute timestamps: a sample less than 0.00001 s after the last one, or
            // earlier than it, returns the previous output and changes no state.
            float te = t - _prev.T;

            if (te < 0.00001f)
                return _prev.X;

            var dx = (x - _prev.X) / te;

            var edx = Mathf.Lerp(_prev.DX, dx, Alpha(te, D_CUT_OFF));

            var cutoff = MinCutoff + (Beta * Mathf.Abs(edx));

            var filteredValue = Mathf.Lerp(_prev.X, x, Alpha(te, cutoff));
            _prev = (t, filteredValue, edx);
            return filteredValue;
        }

        /// <summary>
        /// Takes a time step and accumulates the time itself; the first call returns x unchanged
        /// and seeds the state with a zero derivative.
        /// </summary>
        public float Filter(float x, float dt)
        {
            if (_firstTime)
            {
                _firstTime = false;
                _prev = (0, x, 0);
                return x;
            }

            float t = _prev.T + dt;

            if (dt < 0.00001f)
                return _prev.X;

            var dx = (x - _prev.X) / dt;

            var edx = Mathf.Lerp(_prev.DX, dx, Alpha(dt, D_CUT_OFF));

            var cutoff = MinCutoff + (Beta * Mathf.Abs(edx));

            var filteredValue = Mathf.Lerp(_prev.X, x, Alpha(dt, cutoff));
            _prev = (t, filteredValue, edx);
            return filteredValue;
        }

        /// <summary>
        /// Weight r/(r+1) with r = 2π·cutoff·t_e; a 1 Hz cutoff at 60 updates per second gives r ≈
        /// 0.105 and alpha ≈ 0.095, approaching 1 as cutoff or step grows.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Alpha(float t_e, float cutoff)
        {
            float r = 2 * MathF.PI * cutoff * t_e;
            return r / (r + 1.0f);
        }
    }

    public class OneEuroFilterQuat
    {

        private bool firstTime;

        public float minCutoff { get; internal set; }
        public float beta { get; internal set; }
        public float scale { get; internal set; }

        private LowPassFilterQuat xFilt;
        private LowPassFilterQuat dxFilt;
        private float dcutoff;

        public OneEuroFilterQuat(float minCutoff, float beta, float scale)
        {
            this.firstTime = true;
            this.minCutoff = minCutoff;
            this.beta = beta;
            this.xFilt = new LowPassFilterQuat();
            this.dxFilt = new LowPassFilterQuat();
            this.dcutoff = 1.0f;
            this.scale = scale;
        }

        public void Reset()
        {
            this.firstTime = true;
            this.xFilt = new LowPassFilterQuat();
            this.dxFilt = new LowPassFilterQuat();
        }

        public Quaternion Filter(Quaternion x, float dt)
        {
            // A NaN in any component recreates both inner filters and returns the input as is, so
            // the next valid sample starts fresh.
            if (float.IsNaN(x.X) || float.IsNaN(x.Y) || float.IsNaN(x.Z) || float.IsNaN(x.W))
            {
                Reset();
                return x;
            }

            Quaternion dx = Quaternion.Identity;


            // The first sample keeps the identity derivative because xFilt has no previous value
            // yet.
            if (this.firstTime)
            {
                this.firstTime = false;

            }
            else
            {
                QuatFilterable.ComputeDerivative(ref dx, this.xFilt.Last(), x, dt);
            }

            var edx = this.dxFilt.Filter(dx, Alpha(dt, dcutoff));
            var speed = QuatFilterable.ComputeDerivativeMagnitude(ref edx);
            float cutoff = minCutoff + (beta * speed);

            return xFilt.Filter(x, Alpha(dt, cutoff));
        }

        /// <summary>
        /// Same weight as the float version, written through the time constant tau = 1/(2π·cutoff);
        /// a dt of 0 gives alpha 0, so the slerp keeps the previous value.
        /// </summary>
        protected float Alpha(float dt, float cutoff)
        {
            float tau = 1.0f / (2 * MathF.PI * cutoff);
            return 1.0f / (1.0f + (tau / dt));
        }
    }

    public class LowPassFilterQuat
    {
        private bool firstTime;
        private Quaternion hatXPrev;

        public LowPassFilterQuat()
        {
            this.firstTime = true;
        }

        /// <summary>
        /// Returns the default all-zero quaternion until Filter has run once; OneEuroFilterQuat
        /// calls it only after its first sample.
        /// </summary>
        public Quaternion Last()
        {
            return hatXPrev;
        }

        /// <summary>
        /// The first sample passes through; later ones slerp from the previous output toward x by
        /// alpha and are renormalized.
        /// </summary>
        public Quaternion Filter(Quaternion x, float alpha)
        {
            Quaternion hatX;
            if (firstTime)
            {
                this.firstTime = false;
                hatX = x;
            }
            else
            {
                hatX = Quaternion.Normalize(Quaternion.Slerp(hatXPrev, x, alpha));

            }

            hatXPrev = hatX;

            return hatX;
        }
    }
}
