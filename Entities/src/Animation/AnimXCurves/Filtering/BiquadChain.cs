using System;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// Runs samples through a cascade of second-order sections, each section feeding the next.
    /// Keeps the last two inputs and outputs of every section between calls until Reset.
    /// </summary>
    public class BiquadChain
    {
        private readonly int _numBiquads;
        private readonly double[] _xn1;
        private readonly double[] _xn2;
        private readonly double[] _yn1;
        private readonly double[] _yn2;

        public BiquadChain(int count)
        {
            _numBiquads = count;
            _xn1 = new double[count];
            _xn2 = new double[count];
            _yn1 = new double[count];
            _yn2 = new double[count];
        }

        public void Reset()
        {
            Array.Clear(_xn1);
            Array.Clear(_xn2);
            Array.Clear(_yn1);
            Array.Clear(_yn2);
        }

        /// <summary>
        /// Feedback coefficients are stored negated (see Biquad.DF2TBiquad), so they are added.
        /// </summary>
        private double ProcessSample(double input, Biquad[] coeffs)
        {
            double xn = input;
            for (int i = 0; i < _numBiquads; i++)
            {
                Biquad c = coeffs[i];
                double yn = c.b0 * xn + c.b1 * _xn1[i] + c.b2 * _xn2[i] + c.a1 * _yn1[i] + c.a2 * _yn2[i];
                _xn2[i] = _xn1[i];
                _xn1[i] = xn;
                _yn2[i] = _yn1[i];
                _yn1[i] = yn;
                xn = yn;
            }

            return xn;
        }

        public void ProcessBiquad(ushort[] input, double[] output, int stride, int count, Biquad[] coeffs)
        {
            for (int n = 0; n < count; n++)
                output[n * stride] = ProcessSample(input[n * stride], coeffs);
        }

        public void ProcessBiquad(double[] input, double[] output, int stride, int count, Biquad[] coeffs)
        {
            for (int n = 0; n < count; n++)
                output[n * stride] = ProcessSample(input[n * stride], coeffs);
        }

        /// <summary>
        /// Filters the key values; the other key fields are copied from the input keys.
        /// </summary>
        public void ProcessBiquad(KeyInfo[] input, KeyInfo[] output, int stride, int count, Biquad[] coeffs)
        {
            for (int n = 0; n < count; n++)
            {
                KeyInfo key = input[n * stride];
                key.value = (float)ProcessSample(key.value, coeffs);
                output[n * stride] = key;
            }
        }
    }
}
