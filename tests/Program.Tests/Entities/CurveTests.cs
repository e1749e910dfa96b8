using System;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Filtering;
using EntityTypes;
using Xunit;

namespace Program.Tests.EntitiesCore
{
    public class CurveTests
    {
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
            Assert.Equal(0.15625f, flat.Evaluate(new TimeLong(0.25)), 4);
            Assert.Equal(0.5f, flat.Evaluate(new TimeLong(0.5)), 4);
            Assert.Equal(0.25f, TwoKeys(TangentType.Fixed, 1f).Evaluate(new TimeLong(0.25)), 4);
            Assert.Equal(0.25f, TwoKeys(TangentType.Linear, 0f).Evaluate(new TimeLong(0.25)), 4);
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
            Assert.Equal(0f, butter.Evaluate(new TimeLong(0.5)), 1);
            Assert.Equal(1f, butter.Evaluate(new TimeLong(1.5)), 1);

            var smooth = NoisyStep();
            Assert.True(new SmoothFCurveFilter().Filter(smooth));
            Assert.Equal(0.02f, Math.Abs(smooth.GetKeyValue(50)), 4);
            Assert.Equal(1f, smooth.GetKeyValue(150), 1);

            var euro = new OneEuroFilter(1f, 0f);
            float last = 0;
            for (int i = 0; i < 100; i++)
                last = euro.Filter(NoisyStep().GetKeyValue(i), 0.01f);
            Assert.True(Math.Abs(last) < 0.05f);
        }
    }
}
