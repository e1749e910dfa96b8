/*
 * Runs a stream of samples through one second-order IIR filter section. DF2TBiquad divides all
 * coefficients by A0 and stores them. Each ProcessSample call then updates two state values, so
 * one instance should serve one stream, fed in order.
 */
using Entities;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class Biquad
    {
        public double b0 { get; internal set; }
        public double b1 { get; internal set; }
        public double b2 { get; internal set; }
        public double a1 { get; internal set; }
        public double a2 { get; internal set; }
        private double _z1;
        private double _z2;

        public Biquad()
        {
            b0 = 0;
            b1 = 0;
            b2 = 0;
            a1 = 0;
            a2 = 0;
            _z1 = 0;
            _z2 = 0;
        }

        // Direct form 2 transposed
        public void DF2TBiquad(double B0, double B1, double B2, double A0, double A1, double A2)
        {
            b0 = B0 / A0;
            b1 = B1 / A0;
            b2 = B2 / A0;
            // Feedback coefficients are stored negated so that ProcessSample can add them. If A0
            // is 0, every stored coefficient becomes infinite or NaN.
            a1 = -A1 / A0;
            a2 = -A2 / A0;
        }

        /// <summary>
        /// Until DF2TBiquad has been called, all coefficients are zero, so the output is always 0.
        /// </summary>
        public double ProcessSample(double input)
        {
            double output = input * b0 + _z1;
            _z1 = input * b1 + _z2 + a1 * output;
            _z2 = input * b2 + a2 * output;
            return output;
        }
    }
}
