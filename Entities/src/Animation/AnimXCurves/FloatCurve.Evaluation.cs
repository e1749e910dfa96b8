using EntityTypes;

namespace Entities.Animation.AnimXCurves
{
    public partial class FloatCurve
    {
        /// <summary>
        /// Key allocation step the sampled caches pass as resize alignment, the same as the factory
        /// methods' default.
        /// </summary>
        public const int DEFAULT_MIN_KEY_DISTANCE = 4;

        /// <summary>
        /// Evaluates the span between the keys startIndex and endIndex at the given time. Linear and
        /// step keys interpolate as such, other tangents give a curve through control points a third
        /// of the span along each key's tangent.
        /// </summary>
        private double EvaluateInternal(TimeLong evalTime, int startIndex, int endIndex)
        {
            var startKey = new KeyInfo();
            var endKey = new KeyInfo();
            GetKeyInfo(startIndex, ref startKey);
            GetKeyInfo(endIndex, ref endKey);

            double startSeconds = startKey.time.GetSecondsDouble();
            double endSeconds = endKey.time.GetSecondsDouble();

            // Keys sharing one time have no span to interpolate over
            if (endSeconds <= startSeconds)
                return endKey.value;

            SpanInterpolationMethod spanMethod;
            if (startKey.linearInterpolation)
                spanMethod = SpanInterpolationMethod.Linear;
            else if (startKey.tanOut.type == TangentType.Step)
                spanMethod = SpanInterpolationMethod.Step;
            else if (startKey.tanOut.type == TangentType.StepNext)
                spanMethod = SpanInterpolationMethod.StepNext;
            else if (startKey.tanOut.type == TangentType.Linear && endKey.tanIn.type == TangentType.Linear)
                spanMethod = SpanInterpolationMethod.Linear;
            else
                spanMethod = SpanInterpolationMethod.Bezier;

            CurveInterpolatorMethod curveMethod;
            switch (startKey.tanOut.type)
            {
                case TangentType.Sine:
                    curveMethod = CurveInterpolatorMethod.Sine;
                    break;
                case TangentType.Parabolic:
                    curveMethod = CurveInterpolatorMethod.Parabolic;
                    break;
                case TangentType.Log:
                    curveMethod = CurveInterpolatorMethod.TangentLog;
                    break;
                default:
                    curveMethod = isWeighted() ? CurveInterpolatorMethod.Bezier : CurveInterpolatorMethod.Hermite;
                    break;
            }

            double third = (endSeconds - startSeconds) / 3.0;
            double x1 = startSeconds + third;
            double y1 = startKey.value + Slope(startKey.tanOut) * third;
            double x2 = endSeconds - third;
            double y2 = endKey.value - Slope(endKey.tanIn) * third;

            return EvaluateCurveSegment(spanMethod, curveMethod, evalTime.GetSecondsDouble(),
                startSeconds, startKey.value, x1, y1, x2, y2, endSeconds, endKey.value);
        }

        private static double Slope(Tangent tangent) => tangent.x == 0 ? 0 : (double)tangent.y / tangent.x;
    }
}
