/*
 * Checks the animation curves by building small curves by hand, so each expected value follows
 * from simple arithmetic. The tests cover tangent shapes, ripple filters, smoothing, resampling,
 * copies of 60 Hz sampled curves, contact-key cleanup, buffer swaps and timestamp curves.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Helper;
using EntityTypes;
using Xunit;

namespace Program.Tests.EntitiesCore
{
    public class CurveTests
    {
        /// <summary>
        /// Two keys, (0 s, 0) and (1 s, 1). Both tangents get x 1 and the given slope, and linear
        /// interpolation is turned off so the tangents shape the span.
        /// </summary>
        private static FloatCurve TwoKeys(TangentType type, float slope)
        {
            var curve = new FloatCurve(0, CurveKeyType.FULL);
            curve.AddKey(new TimeLong(0.0), 0f);
            curve.AddKey(new TimeLong(1.0), 1f);
            for (int i = 0; i < 2; i++)
            {
                var key = new KeyInfo();
                curve.GetKeyInfo(i, ref key);
                key.linearInterpolation = false;
                key.tanIn.Set(1f, slope, type);
                key.tanOut.Set(1f, slope, type);
                curve.SetKeyInfo(i, ref key);
            }
            return curve;
        }

        [Fact]
        public void KeysAndTangentsShapeTheEvaluatedCurve()
        {
            var flat = TwoKeys(TangentType.Flat, 0f);
            // Flat tangents give the Hermite ease 3t² − 2t³: at t = 0.25 that is 0.1875 − 0.03125
            // = 0.15625; at 0.5 it is 0.75 − 0.25 = 0.5.
            Assert.Equal(0.15625f, flat.Evaluate(new TimeLong(0.25)), 4);
            Assert.Equal(0.5f, flat.Evaluate(new TimeLong(0.5)), 4);
            // A fixed slope of 1 matches the chord from (0, 0) to (1, 1), so the curve is a
            // straight line.
            Assert.Equal(0.25f, TwoKeys(TangentType.Fixed, 1f).Evaluate(new TimeLong(0.25)), 4);
            // Linear tangents give the straight line even though the slope passed is 0.
            Assert.Equal(0.25f, TwoKeys(TangentType.Linear, 0f).Evaluate(new TimeLong(0.25)), 4);
            // A step key holds 0 until the next key, even at 0.75 s.
            Assert.Equal(0f, TwoKeys(TangentType.Step, 0f).Evaluate(new TimeLong(0.75)), 4);
        }

        /// <summary>200 keys at 100 Hz: a step from 0 to 1 at 1 s, with a +-0.1 alternating ripple.</summary>
        private static FloatCurve NoisyStep()
        {
            var curve = new FloatCurve(0, CurveKeyType.FULL);
            for (int i = 0; i < 200; i++)
                curve.AddKey(new TimeLong(i * 0.01), (i < 100 ? 0f : 1f) + (i % 2 == 0 ? 0.1f : -0.1f));
            return curve;
        }

        [Fact]
        public void FiltersRemoveRippleAndKeepTheStep()
        {
            var butter = NoisyStep();
            Assert.True(new ButterworthFCurveFilter().Filter(butter));
            // Checked to one decimal: the ±0.1 ripple is gone while the 0 and 1 levels stay.
            Assert.Equal(0f, butter.Evaluate(new TimeLong(0.5)), 1);
            Assert.Equal(1f, butter.Evaluate(new TimeLong(1.5)), 1);

            var smooth = NoisyStep();
            Assert.True(new SmoothFCurveFilter().Filter(smooth));
            // The smoothed key 50 is expected to keep only 0.02 of the original 0.1 ripple.
            Assert.Equal(0.02f, Math.Abs(smooth.GetKeyValue(50)), 4);
            Assert.Equal(1f, smooth.GetKeyValue(150), 1);

            var euro = new OneEuroFilter(1f, 0f);
            float last = 0;
            // Feeds the first 100 keys, all before the step, at 0.01 s intervals; a new NoisyStep
            // is built each pass, but only key i is read.
            for (int i = 0; i < 100; i++)
                last = euro.Filter(NoisyStep().GetKeyValue(i), 0.01f);
            Assert.True(Math.Abs(last) < 0.05f);
        }

        [Fact]
        public void SmoothingALongRampKeepsItPastTheFirstChunk()
        {
            var ramp = new FloatCurve(0, CurveKeyType.FULL);
            // Each key's value equals its index, so a straight ramp should pass through smoothing
            // unchanged at every one of the 4000 keys.
            for (int i = 0; i < 4000; i++)
                ramp.AddKey(new TimeLong(i * 0.01), i);

            Assert.True(new SmoothFCurveFilter().Filter(ramp));
            for (int i = 0; i < 4000; i++)
                Assert.Equal(i, ramp.GetKeyValue(i), 2);
        }

        [Fact]
        public void ResamplingKeepsTheLastKeyOfTheCurve()
        {
            var curve = new FloatCurve(0, CurveKeyType.FULL);
            curve.AddKey(new TimeLong(0.0), 0f);
            curve.AddKey(new TimeLong(1.5), 1f);

            // 1.5 s at 30 Hz lands exactly on sample 45, so the resampled curve must still end at
            // 1.5 s with value 1.
            var resampled = (FloatCurve)FCurveFactory.CreateReSampledCopy(curve, CurveKeyType.SAMPLED, 30f);

            Assert.Equal(1.5, resampled.endTime.GetSecondsDouble(), 3);
            Assert.Equal(1f, resampled.GetKeyValue(resampled.keyCount - 1), 4);
        }

        [Fact]
        public void CopiesOfCurvesSampledAt60HzKeepTheirKeys()
        {
            var rotations = QuaternionCurve.Sampled(0, TimeLong.zero, 60.0, true);
            var positions = Vector3Curve.Sampled(0, TimeLong.zero, 60.0, true);
            for (int i = 0; i < 30; i++)
            {
                // TimeLong(i, 60.0) is frame i at 60 Hz; frame 20 is 1/3 s, a time with no exact
                // decimal value.
                rotations.AddKey(new TimeLong(i, 60.0), Quaternion.CreateFromAxisAngle(Vector3.UnitY, i * 0.05f));
                positions.AddKey(new TimeLong(i, 60.0), new Vector3(i, 0f, 0f));
            }

            var rotationsCopy = (QuaternionCurve)rotations.Copy();
            var positionsCopy = (Vector3Curve)positions.Copy();

            Assert.Equal(30, rotationsCopy.keyCount);
            Assert.Equal(rotations.Evaluate(new TimeLong(20, 60.0)), rotationsCopy.Evaluate(new TimeLong(20, 60.0)));
            Assert.Equal(30, positionsCopy.keyCount);
            Assert.Equal(new Vector3(20f, 0f, 0f), positionsCopy.Evaluate(new TimeLong(20, 60.0)));
        }

        [Fact]
        public void AContactCurveEndingInContactKeepsItsLastContact()
        {
            var contact = new FloatCurve(0, CurveKeyType.FULL);
            contact.AddKey(new TimeLong(0.0), 0f);
            contact.AddKey(new TimeLong(1.0), 1f);
            contact.AddKey(new TimeLong(2.0), 1f);
            // From keys 0, 1, 1 the leading 0 goes: the contact begins at 1 s as true, and the
            // last key at 2 s reads false.
            BooleanCurveSegmentManager.RemoveDublicateKeys(contact);
            Assert.Equal(2, contact.keyCount);
            Assert.Equal((1.0, true), (contact.GetKeyTime(0).GetSecondsDouble(), contact.GetKeyBoolValue(0)));
            Assert.Equal((2.0, false), (contact.GetKeyTime(1).GetSecondsDouble(), contact.GetKeyBoolValue(1)));
        }

        [Fact]
        public void ASwappedBufferReadsTheKeysSwappedOut()
        {
            var curve = new FloatCurve(0, CurveKeyType.FULL);
            curve.AddKey(new TimeLong(0.0), 1f);
            // Stores the value 1, then changes the live key to 5. The swap brings 1 back as the
            // live value and leaves 5 in the buffer.
            curve.StoreBuffer();
            curve.SetKeyValue(0, 5f);
            curve.SwapBuffer();
            var key = new KeyInfo();
            curve.GetBufferKeyInfo(ref key, 0);
            Assert.Equal((1f, 5f), (curve.GetKeyValue(0), key.value));
        }

        [Fact]
        public void KeyInfosAtIndicesTakeTheTimestampCurvesTimes()
        {
            var curve = TwoKeys(TangentType.Linear, 0f);
            var timestamps = new FloatCurve(0, CurveKeyType.FULL);
            timestamps.AddKey(new TimeLong(0.0), 0f);
            timestamps.AddKey(new TimeLong(2.0), 0f);
            // The timestamp curve's second key is at 2 s, so key 1 is expected to report 2 s
            // instead of its own 1 s.
            curve.SetTimestampCurve(timestamps);
            var keys = new KeyInfo[1];
            curve.GetKeyInfos(new[] { 1 }, keys);
            Assert.Equal(2.0, keys[0].time.GetSecondsDouble(), 3);
        }
    }
}
