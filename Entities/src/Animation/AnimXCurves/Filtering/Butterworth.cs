/*
 * Designs digital Butterworth low-pass, high-pass, band-pass and band-stop filters as chains of
 * second-order sections and applies them to samples. Coefficients prewarps the cutoffs, builds
 * analog prototype poles, reshapes them for the band type, maps them to the z-plane with the
 * bilinear transform and pairs them into the flat _ba array, from which each Biquad is filled. The
 * design wrappers then fold the overall gain into the first section and build a fresh BiquadChain,
 * which the filtering overloads reuse, so a design call must come first. All design state sits in
 * instance fields, so one instance holds one filter.
 */
using Entities.Abstractions.Helper;
using Serilog;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class Butterworth
    {
        /// <summary>
        /// Members start at 10000; only the four pass and stop types are handled by Coefficients,
        /// and kNoType, the shelf types and kParametric reach its default branch and return false.
        /// </summary>
        public enum FILTER_TYPE
        {
            kNoType = 10000,
            kLoPass,
            kHiPass,
            kBandPass,
            kBandStop,
            kLoShelf,
            kHiShelf,
            kParametric
        }

        #region private variables
        // Values expressed in Hz
        private double _f1;

        /// <summary>
        /// Coefficients overwrites _f1 and _f2 with their prewarped values and swaps them so _f1 is
        /// not above _f2.
        /// </summary>
        private double _f2;
        private double _fs;

        // Zeros, Poles and Gain in terms of s and z
        private int _numPoles;

        /// <summary>
        /// Counts of valid entries in _zeros and _poles; the Convert2* steps change them, e.g.
        /// band-pass turns N poles into 2N.
        /// </summary>
        private int _numZeros;
        private int _numBiquads;
        /// <summary>
        /// Sized 2 × filterOrder by Coefficients because the band transforms make two roots from
        /// each prototype pole.
        /// </summary>
        private Complex[] _zeros;
        private Complex[] _poles;
        private Biquad[] _coeffs;
        private BiquadChain _filtProc;

        private double _wc; // center frequency Wc for Filter Design
        private double _bw; // Bandwidth for BandPass or BandStop Filter Design

        /// <summary>
        /// _gain accumulates the scale factor through the design steps, _preBLTgain is its value
        /// just before the bilinear transform, and _overallGain is the factor multiplied into the
        /// first section.
        /// </summary>
        private double _gain;
        private double _preBLTgain;
        private double _overallGain;

        /// <summary>
        /// Flat buffer: _ba[0] is a gain and section i occupies _ba[4i+1] to _ba[4i+4], two
        /// numerator then two denominator coefficients.
        /// </summary>
        private double[] _ba;

        private readonly ILogger _logger;
        #endregion private variables

        #region private functions
        public Butterworth()
        {
            _numBiquads = 0;
            _ba = null;
            _logger = Logger.GetLogger<Butterworth>();
        }
        public bool LoPass(double fs, double f1, double f2, int filterOrder)
        {
            _fs = fs;
            _f1 = f1;
            _f2 = f2;
            // Coefficients also sets _fs, _f1 and _f2, replacing the raw values just stored with
            // prewarped ones.
            var ret = Coefficients(FILTER_TYPE.kLoPass, fs, f1, f2, filterOrder, ref _coeffs, ref _overallGain);

            // Manually update first biquad coeffs with global gain
            _coeffs[0].b0 = _coeffs[0].b0 * _overallGain;
            _coeffs[0].b1 = _coeffs[0].b1 * _overallGain;
            _coeffs[0].b2 = _coeffs[0].b2 * _overallGain;

            // Each design replaces the chain with one sized to the new section count and resets it
            // before use.
            _filtProc = new BiquadChain(_numBiquads);
            _filtProc.Reset();
            return ret;
        }

        public bool HiPass(double fs, double f1, double f2, int filterOrder)
        {
            var ret = Coefficients(FILTER_TYPE.kHiPass, fs, f1, f2, filterOrder, ref _coeffs, ref _overallGain);
            // Manually update first biquad coeffs with global gain
            _coeffs[0].b0 = _coeffs[0].b0 * _overallGain;
            _coeffs[0].b1 = _coeffs[0].b1 * _overallGain;
            _coeffs[0].b2 = _coeffs[0].b2 * _overallGain;

            _filtProc = new BiquadChain(_numBiquads);
            _filtProc.Reset();
            return ret;
        }

        /// <summary>
        /// Private band-pass designer, called from Test; it yields filterOrder sections because the
        /// transform doubles the pole count.
        /// </summary>
        private bool BandPass(double fs, double f1, double f2, int filterOrder)
        {
            var ret = Coefficients(FILTER_TYPE.kBandPass, fs, f1, f2, filterOrder, ref _coeffs, ref _overallGain);

            // Manually update first biquad coeffs with global gain
            _coeffs[0].b0 = _coeffs[0].b0 * _overallGain;
            _coeffs[0].b1 = _coeffs[0].b1 * _overallGain;
            _coeffs[0].b2 = _coeffs[0].b2 * _overallGain;

            _filtProc = new BiquadChain(_numBiquads);
            _filtProc.Reset();
            return ret;
        }

        private bool BandStop(double fs, double f1, double f2, int filterOrder)
        {
            var ret = Coefficients(FILTER_TYPE.kBandStop, fs, f1, f2, filterOrder, ref _coeffs, ref _overallGain);

            // Manually update first biquad coeffs with global gain
            _coeffs[0].b0 = _coeffs[0].b0 * _overallGain;
            _coeffs[0].b1 = _coeffs[0].b1 * _overallGain;
            _coeffs[0].b2 = _coeffs[0].b2 * _overallGain;

            _filtProc = new BiquadChain(_numBiquads);
            _filtProc.Reset();
            return ret;
        }

        /// <summary>
        /// These overloads depend on a prior design call, since _filtProc and _coeffs stay null
        /// until one runs; each passes length and the current sections to the chain, writing into
        /// result.
        /// </summary>
        public void Sosfilt(ushort[] sample, double[] result, int length)
        {
            _filtProc.ProcessBiquad(sample, result, 1, length, _coeffs);
        }

        public void Sosfilt(double[] sample, double[] result, int length)
        {
            _filtProc.ProcessBiquad(sample, result, 1, length, _coeffs);
        }

        public void SosFilter(KeyInfo[] sample, KeyInfo[] result, int length)
        {
            _filtProc.ProcessBiquad(sample, result, 1, length, _coeffs);
        }

        /// <summary>
        /// Returns filterOrder poles of the normalized analog prototype, spread over the left half
        /// of the unit circle: pole k is -sin(m) + i·cos(m) with m = (2k+1)π/(2N). For N = 2 this
        /// gives -0.707 ± 0.707i. Indices k and N-1-k are conjugates, and for odd N the middle pole
        /// lands at -1.
        /// </summary>
        private List<Complex> PrototypeAnalogLowPass(int filterOrder)
        {
            var p = new List<Complex>(12);
            for (var idx = 0; idx < filterOrder; idx++)
            {
                var m = (2.0 * idx + 1.0) * Math.PI / (2.0 * filterOrder);
                var re = -Math.Sin(m);
                var im = Math.Cos(m);
                p.Add(new Complex(re, im));
            }

            return p;
        }

        /// <summary>
        /// Returns false for an unsupported type, a right-half-plane pole or a failed step, and
        /// then leaves coeffs and overallGain as they were.
        /// </summary>
        public bool Coefficients(FILTER_TYPE filter, double fs, double freq1_cutoff, double freq2_cutoff, int filterOrder, ref Biquad[] coeffs, ref double overallGain)
        {
            _zeros = new Complex[2 * filterOrder];
            _poles = new Complex[2 * filterOrder];
            _f1 = freq1_cutoff;
            _f2 = freq2_cutoff;
            _fs = fs;
            _wc = 0.0;
            _bw = 0.0;
            // Prewarps each cutoff as (fs/π)·tan(π·f/fs) so the bilinear transform places the edge
            // at the requested frequency; fs = 100, f = 7 gives about 7.11.
            _f1 = (fs / Math.PI) * Math.Tan(Math.PI * (_f1) / fs);
            _f2 = (fs / Math.PI) * Math.Tan(Math.PI * (_f2) / fs);
            var s = PrototypeAnalogLowPass(filterOrder);

            var val = 0;
            foreach (var c in s)
            {
                _poles[val] = c;
                val++;
            }

            _numPoles = s.Count;
            _numZeros = 0;
            _gain = 1.0;
            // Orders the band edges so the bandwidth computed by the band transforms is not
            // negative.
            if (_f1 > _f2)
            {
                var i = _f2;
                _f2 = _f1;
                _f1 = i;
            }

            switch (filter)
            {
                case FILTER_TYPE.kLoPass:
                    Convert2LoPass();
                    break;

                case FILTER_TYPE.kHiPass:
                    Convert2HiPass();
                    break;

                case FILTER_TYPE.kBandPass:
                    Convert2BandPass();
                    break;

                case FILTER_TYPE.kBandStop:
                    Convert2BandStop();
                    break;

                default:
                    return false;
            }

            // Runs after the band transform and before any coefficients are produced, so coeffs is
            // not replaced on failure.
            for (var i = 0; i < _numPoles; i++)
            {
                if (_poles[i].Real > 0.0)
                {
                    return false; // not stable
                }
            }

            // Room for _ba[0] plus four values per section: for max order M, at most (M+1)/2
            // sections fill at most 2M+3 slots.
            _ba = new double[(2 * (Math.Max(_numPoles, _numZeros)) + 5)];

            _preBLTgain = _gain;
            if (S2Z() == false)
            {
                return false;
            }

            if (Zp2SOS() == false)
            {
                return false;
            }

            // Low-pass and band-pass take _preBLTgain²/_gain; high-pass and band-stop take the
            // reciprocal of the gain Zp2SOS stored in _ba[0].
            if (filter == FILTER_TYPE.kLoPass ||
                filter == FILTER_TYPE.kBandPass)
            {
                _ba[0] = _preBLTgain * (_preBLTgain / _gain);
            }
            else if (filter == FILTER_TYPE.kHiPass ||
                    filter == FILTER_TYPE.kBandStop)
            {
                _ba[0] = 1.0 / _ba[0];
            }

            overallGain = _ba[0];
            //Convert local value to Biquad Value because requested by this API documentation
            //  Estimating the number of coefficients
            var numBiquad = filterOrder / 2;
            if (filter == FILTER_TYPE.kBandPass ||
                filter == FILTER_TYPE.kBandStop)
            {
                numBiquad = filterOrder;
            }

            _numBiquads = numBiquad;
            coeffs = new Biquad[numBiquad];

            for (var i = 0; i < numBiquad; i++)
            {
                coeffs[i] = new Biquad();
                // Leading coefficients are fixed at 1.0 and no gain is applied here; the design
                // wrappers fold it into section 0.
                coeffs[i].DF2TBiquad(1.0, _ba[(4 * i) + 1], _ba[(4 * i) + 2], 1.0, _ba[(4 * i) + 3], _ba[(4 * i) + 4]);
            }

            return true;
        }

        /// <summary>
        /// Returns |2 - s/fs|, the magnitude of the bilinear denominator for root s, which S2Z uses
        /// to rescale _gain.
        /// </summary>
        private double Blt(Complex sz)
        {
            var m = new Complex(2.0, 0.0);
            var a = sz / _fs;
            sz = (m + a) / (m - a);
            return Complex.Abs(m - a);
        }

        /// <summary>
        /// Maps each zero and pole with z = (2 + s/fs)/(2 - s/fs), multiplying _gain by |2 - s/fs|
        /// per zero and dividing by it per pole; a pole at s = -fs maps to z = 1/3.
        /// </summary>
        private bool S2Z()
        {
            for (var i = 0; i < _numZeros; i++)
            {
                _gain *= Blt(_zeros[i]);
                _zeros[i] = (new Complex(2.0, 0.0) + _zeros[i] / _fs) / (new Complex(2.0, 0.0) - _zeros[i] / _fs);
            }

            for (var i = 0; i < _numPoles; i++)
            {
                _gain /= Blt(_poles[i]);
                _poles[i] = (new Complex(2.0, 0.0) + _poles[i] / _fs) / (new Complex(2.0, 0.0) - _poles[i] / _fs);
            }

            return true;
        }

        /// <summary>
        /// Pairs neighbouring roots into second-order sections, padding zeros with -1 up to the
        /// pole count. A low-pass with conjugate poles p, p̄ gets b1 = 2, b2 = 1, a1 = -2·Re p, a2
        /// = |p|². For an odd count the last section is first order, with 0 in its second slots.
        /// </summary>
        private bool Zp2SOS()
        {
            var size = Math.Max(_numZeros, _numPoles); // size = max order
            var sectionZero = new Complex[size];
            var sectionPole = new Complex[size];

            int indx;

            for (var i = 0; i < _numZeros; i++)
            {
                sectionZero[i] = _zeros[i];
            }

            for (var i = _numZeros; i < size; i++)
            {
                sectionZero[i] = new Complex(-1.0, 0.0);
            }

            for (var i = 0; i < _numPoles; i++)
            {
                sectionPole[i] = _poles[i];
            }

            // the first coefficient of the transfer function
            _ba[0] = _gain;

            //  calculate coefficients for 2nd order section
            indx = 0;
            for (var i = 0; i + 1 < size; i = i + 2, indx++)
            {
                _ba[4 * indx + 1] = -(sectionZero[i] + sectionZero[i + 1]).Real;
                _ba[4 * indx + 2] = (sectionZero[i] * sectionZero[i + 1]).Real;
                _ba[4 * indx + 3] = -(sectionPole[i] + sectionPole[i + 1]).Real;
                _ba[4 * indx + 4] = (sectionPole[i] * sectionPole[i + 1]).Real;
            }
            //  if size of array is odd, last vector will contain zeros
            if (size % 2 == 1)
            {
                _ba[4 * indx + 1] = -sectionZero[size - 1].Real;
                _ba[4 * indx + 2] = 0;
                _ba[4 * indx + 3] = -sectionPole[size - 1].Real;
                _ba[4 * indx + 4] = 0;
                indx++;
            }

            return true;
        }

        /// <summary>
        /// Scales the prototype poles by the prewarped upper edge _f2 and multiplies the gain by
        /// _f2 raised to the pole count; no zeros are added.
        /// </summary>
        private void Convert2LoPass()
        {
            _wc = _f2;

            _gain *= Math.Pow(_wc, _numPoles);
            _numZeros = 0;

            for (var i = 0; i < _numPoles; i++)
            {
                _poles[i] = _wc * _poles[i];
            }
        }

        /// <summary>
        /// Inverts each nonzero pole to _wc/p and puts one zero at the origin per pole. The gain
        /// ratio uses products of negated zeros and poles; with no zeros yet and prototype poles in
        /// conjugate pairs on the unit circle, it is 1 up to rounding.
        /// </summary>
        private void Convert2HiPass()
        {
            _wc = _f2;
            var t1 = new Complex(1.0, 0.0);
            var t2 = new Complex(1.0, 0.0);

            for (var i = 0; i < _numZeros; i++)
            {
                t1 = t1 * -_zeros[i];
            }
            for (var i = 0; i < _numPoles; i++)
            {
                t2 = t2 * -_poles[i];
            }
            _gain *= (t1.Real / t2.Real);

            for (var i = 0; i < _numPoles; i++)
            {
                if (Complex.Abs(_poles[i]) != 0.0)
                {
                    _poles[i] = new Complex(_wc, 0.0) / _poles[i];
                }
            }
            _numZeros = _numPoles;

            for (var i = 0; i < _numZeros; i++)
            {
                _zeros[i] = new Complex(0.0, 0.0);
            }
        }

        /// <summary>
        /// Bandwidth is _f2 - _f1 and the centre is their geometric mean. Each nonzero pole yields
        /// π·p·bw ± π·√(bw²p² - 4wc²), so N poles become 2N, with N zeros at the origin. Sorting by
        /// real then imaginary part fixes the order in which Zp2SOS pairs them.
        /// </summary>
        private void Convert2BandPass()
        {
            _bw = _f2 - _f1;
            _wc = Math.Sqrt(_f1 * _f2);
            _gain *= Math.Pow(2.0 * _bw / _fs, (_numPoles - _numZeros));
            var _vectorTemp = new List<Complex>(12); // arbitrary value for the initial size of the vector

            for (var i = 0; i < _numPoles; i++)
            {
                if (Complex.Abs(_poles[i]) != 0.0)
                {
                    var t1 = Math.PI * _poles[i] * _bw;
                    var t2 = Math.PI * Complex.Sqrt(_bw * _bw * _poles[i] * _poles[i] - 4.0f * _wc * _wc);

                    _vectorTemp.Add(t1 + t2);
                    _vectorTemp.Add(t1 - t2);
                }
            }

            _vectorTemp.Sort((x, y) => x.Real != y.Real ? x.Real.CompareTo(y.Real) : x.Imaginary.CompareTo(y.Imaginary));
            _numZeros = _numPoles;

            for (var i = 0; i < _numZeros; i++)
            {
                _zeros[i] = new Complex(0.0, 0.0);
            }

            var val = 0;
            // copy the values into the _poles array
            foreach (var t in _vectorTemp)
            {
                _poles[val] = t;
                val++;
            }

            _numPoles = _vectorTemp.Count;
        }

        /// <summary>
        /// Builds 2N zeros at ±i·wc, two per prototype pole, and 2N poles 0.5·bw/p ± 0.5·√(bw²/p² -
        /// 4wc²). All plus-branch poles precede all minus-branch poles, which sets how Zp2SOS pairs
        /// them. The gain ratio is 1 up to rounding, as in the high-pass case.
        /// </summary>
        private void Convert2BandStop()
        {
            _bw = _f2 - _f1;
            _wc = Math.Sqrt(_f1 * _f2);

            var t1 = new Complex(1.0, 0.0); // test element for simply multiplication
            var t2 = new Complex(1.0, 0.0); // test element for simply multiplication

            for (var i = 0; i < _numZeros; i++)
            {
                t1 *= -_zeros[i];
            }
            for (var i = 0; i < _numPoles; i++)
            {
                t2 *= -_poles[i];
            }
            _gain *= t1.Real / t2.Real;

            //copy poles
            _numZeros = _numPoles;

            var vectorTemp1 = new List<Complex>(12);

            for (var i = 0; i < _numZeros; i++)
            {
                vectorTemp1.Add(new Complex(0.0, _wc));
                vectorTemp1.Add(new Complex(0.0, -_wc));
            }
            var vectorTemp2 = new List<Complex>(12);
            for (var i = 0; i < _numPoles; i++)
            {
                if (Complex.Abs(_poles[i]) != 0.0)
                {
                    var tt1 = 0.5 * _bw / _poles[i];
                    var tt2 = 0.5f * Complex.Sqrt(_bw * _bw / _poles[i] / _poles[i] - 4.0 * _wc * _wc);
                    vectorTemp2.Add(tt1 + tt2);
                }
            }

            for (var i = 0; i < _numPoles; i++)
            {
                if (Complex.Abs(_poles[i]) != 0.0)
                {
                    var tt1 = 0.5 * _bw / _poles[i];
                    var tt2 = 0.5f * Complex.Sqrt(_bw * _bw / _poles[i] / _poles[i] - 4.0 * _wc * _wc);
                    vectorTemp2.Add(tt1 - tt2);
                }
            }

            var val = 0;
            //copy vectors _zeros and _poles to original vector arrays
            foreach (var c in vectorTemp1)
            {
                _zeros[val] = c;
                val++;
            }

            _numZeros = vectorTemp1.Count;
            val = 0;
            foreach (var c in vectorTemp2)
            {
                _poles[val] = c;
                val++;
            }

            _numPoles = vectorTemp2.Count;
        }

        /// <summary>
        /// Logs each section's coefficients and the design frequencies, or an error when no design
        /// has produced sections.
        /// </summary>
        private void Dump()
        {
            if (_numBiquads == 0)
            {
                _logger.Error("No filter defined!");
            }
            else
            {
                var order = 0;
                _logger.Information("Filter coefficients:");
                for (var i = 0; i < _numBiquads; i++)
                {
                    order++;
                    _logger.Information($"    Biquad filter {order}:");
                    _logger.Information($"        b0 = {_coeffs[i].b0}");
                    _logger.Information($"        b1 = {_coeffs[i].b1}");
                    _logger.Information($"        b2 = {_coeffs[i].b2}");
                    _logger.Information($"        a1 = {_coeffs[i].a1}");
                    _logger.Information($"        a2 = {_coeffs[i].a2}");
                }

                _logger.Information($"    Frequency f1 = {_f1}");
                _logger.Information($"    Frequency f2 = {_f2}");
                _logger.Information($"    Central frequency Wc = {_wc}");
                _logger.Information($"    Bandwidth Bw = {_bw}");
                _logger.Information($"    Sampling frequency = {_fs}");
                _logger.Information($"    Gain = {_overallGain}");
            }
        }

        /// <summary>
        /// Designs a band-pass at 90 kHz between 4.9 and 5.1 kHz, filters 900 samples of constant
        /// 1.0 passing the same array as input and output, and logs the first and last 100 results.
        /// </summary>
        private void Test(int order)
        {
            var t = new double[900];

            var ret = BandPass(90000.0f, 4900.0f, 5100.0f, order);

            Dump();
            _logger.Information($"    BandPass generation {ret}");
            _logger.Information("Testing BandPass filter for a constant signal equals to 1.0f!");
            for (var i = 0; i < 900; i++)
            {
                t[i] = 1.0f;
            }

            _filtProc.ProcessBiquad(t, t, 1, 900, _coeffs);

            _logger.Information("    First 100 samples:\r\n        [");
            for (var i = 0; i < 100; i++)
            {
                if (i > 0 && i % 10 == 0)
                    _logger.Information($"{t[i]}");
                else
                    _logger.Information($"{t[i]}");
            }

            _logger.Information("]\r\n    Last 100 samples:\r\n        ");
            for (var i = 800; i < 900; i++)
            {
                if (i > 800 && i % 10 == 0)
                    _logger.Information($"{t[i]}");
                else
                    _logger.Information($"{t[i]}");
            }
            _logger.Information("]\r\n");
        }
        #endregion private functions
    }
}
