/*
 * Resamples an animation curve at samplingFrequency and smooths its float keys in place with a
 * zero-phase second-order low-pass at frequencyCutoff1, then assigns the smoothed resampled curve
 * back to the original. The filter runs a recursive pass forward and then the same recursion
 * backward over the forward output, so the two phase shifts cancel. Curves that do not resample to
 * a suitable FloatCurve are left untouched and reported as failures.
 */
using Entities.Abstractions.Helper;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;
using System;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class ButterworthFCurveFilter : IFCurveFilter
    {
        [ExposedProperty("Order")] public int order = 4;

        [ExposedProperty("Sampling Frequency")]
        public double samplingFrequency = 100;

        [ExposedProperty("Frequency Cutoff")] public double frequencyCutoff1 = 7;

        [ExposedProperty("Frequency Cutoff 2")]
        public double frequencyCutoff2 = 0.01;

        public int GetMinChannelsCount()
        {
            return 1;
        }

        public int GetMaxChannelsCount()
        {
            return 100;
        }

        /// <summary>
        /// Stops at the first curve that fails, leaving earlier curves already filtered; an empty
        /// array returns true.
        /// </summary>
        public bool Filter(IAnimationCurve[] curves)
        {
            for (var i = 0; i < curves.Length; i++)
            {
                if (!Filter(curves[i]))
                    return false;
            }

            return true;
        }

        public bool Filter(IAnimationCurve curve)
        {
            var curveReSampled = FCurveFactory.CreateReSampledCopy(curve, CurveKeyType.SAMPLED, (float)samplingFrequency);

            // Only FloatCurve results whose GetKeySize is 4 are filtered; anything else returns
            // false without modifying the original curve.
            if (curveReSampled is FloatCurve curveTyped && curveTyped.GetKeySize() == 4)
            {
                // MemoryMarshal.Cast reinterprets the key bytes as floats without copying, so the
                // filter below writes straight into the resampled curve's keys before AssignFrom
                // hands them to the original.
                var keysCast = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(curveTyped.keys.AsSpan());
                _ = Butterworth(keysCast, (float)samplingFrequency, (float)frequencyCutoff1);
                curve.AssignFrom(curveReSampled);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Array variant: npts excludes the last element, which serves only as end padding and
        /// comes back unchanged; the input array itself is overwritten and returned.
        /// </summary>
        private static double[] Butterworth(double[] indata, double samplingRate, double CutOff)
        {
            if (indata == null)
                return null;

            if (CutOff == 0 || samplingRate <= 0 || indata.Length < 2)
                return indata;

            var npts = indata.Length - 1;
            var data = new double[npts + 4];
            var pdata = indata;

            var i = 0;
            for (; i < npts; i++) data[2 + i] = indata[i];

            data[0] = data[1] = indata[0];
            data[npts + 2] = data[npts + 3] = indata[npts];

            // Prewarped cutoff; a, b, c are the feed-forward and d, e the feedback terms of a
            // second-order Butterworth section, with √2 as damping. Since a+b+c = 4a and d+e =
            // 1-4a, a constant input stays constant. For cutoff 7 at rate 100: a ≈ 0.0366, d ≈
            // 1.391, e ≈ -0.537.
            var wc = Math.Tan(CutOff * Math.PI / samplingRate);
            var k1 = 1.414213562 * wc;
            var k2 = wc * wc;
            var a = k2 / (1 + k1 + k2);
            var b = 2 * a;
            var c = a;
            var k3 = b / k2;
            var d = -2 * a + k3;
            var e = 1 - (2 * a) - k3;

            var tdat = new double[npts + 4];

            tdat[0] = indata[0];
            tdat[1] = indata[0];

            for (var n = 2; n < (npts + 2); n++)
                tdat[n] = (a * data[n]) + (b * data[n - 1]) + (c * data[n - 2])
                    + (d * tdat[n - 1]) + (e * tdat[n - 2]);

            tdat[npts + 2] = tdat[npts + 1];
            tdat[npts + 3] = tdat[npts + 1];

            var tdat2 = new double[npts + 2];

            tdat2[npts] = tdat[npts + 2];
            tdat2[npts + 1] = tdat[npts + 3];

            for (var n = -npts + 1; n <= 0; n++)
                tdat2[-n] = a * tdat[-n + 2] + b * tdat[-n + 3] + c * tdat[-n + 4]
                    + d * tdat2[-n + 1] + e * tdat2[-n + 2];

            for (var l = 0; l < npts; l++)
                pdata[l] = tdat2[l];

            return pdata;
        }

        /// <summary>
        /// Span variant used by Filter: covers all Length samples and writes float results back
        /// into the same span; a zero cutoff or rate, or fewer than two samples, returns the input
        /// unchanged.
        /// </summary>
        private static Span<float> Butterworth(Span<float> indata, float samplingRate, float CutOff)
        {
            if (indata == null)
                return null;

            if (CutOff == 0 || samplingRate == 0 || indata.Length < 2)
                return indata;

            var npts = indata.Length;
            var data = new double[npts + 4];
            var pdata = indata;

            var i = 0;
            for (; i < npts; i++) data[2 + i] = indata[i];

            // Two copies of the first and last sample pad each end so the recursion has history on
            // both sides.
            data[0] = data[1] = indata[0];
            data[npts + 2] = data[npts + 3] = indata[npts - 1];

            var wc = Math.Tan(CutOff * Math.PI / samplingRate);
            var k1 = 1.414213562 * wc;
            var k2 = wc * wc;
            var a = k2 / (1 + k1 + k2);
            var b = 2 * a;
            var c = a;
            var k3 = b / k2;
            var d = -2 * a + k3;
            var e = 1 - (2 * a) - k3;

            var tdat = new double[npts + 4];

            // Seeding the forward pass with the first sample lets a constant start pass without a
            // transient.
            tdat[0] = indata[0];
            tdat[1] = indata[0];

            for (var n = 2; n < (npts + 2); n++)
                tdat[n] = (a * data[n]) + (b * data[n - 1]) + (c * data[n - 2])
                    + (d * tdat[n - 1]) + (e * tdat[n - 2]);

            tdat[npts + 2] = tdat[npts + 1];
            tdat[npts + 3] = tdat[npts + 1];

            var tdat2 = new double[npts + 2];

            // The backward pass starts from the padded tail of the forward output and walks j from
            // npts-1 down to 0, where tdat2[j] lines up with tdat[j+2].
            tdat2[npts] = tdat[npts + 2];
            tdat2[npts + 1] = tdat[npts + 3];

            for (var n = -npts + 1; n <= 0; n++)
                tdat2[-n] = a * tdat[-n + 2] + b * tdat[-n + 3] + c * tdat[-n + 4]
                    + d * tdat2[-n + 1] + e * tdat2[-n + 2];

            for (var l = 0; l < npts; l++)
                pdata[l] = (float)tdat2[l];

            return pdata;
        }
    }
}
