/*
 * Describes one on-span of a boolean FloatCurve as a pair of key indices into that curve. The two
 * keys are re-read from the curve whenever they are accessed, while the time range is captured
 * once at construction. BooleanCurveSegmentManager builds these segments and uses their keys and
 * indices to plan edits.
 */
using Entities.Animation;
using EntityTypes;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Persistence;
using EntityMathematics;

namespace Entities.Helper {
    public class BoolCurveSegment {
        public TimeRangeLong segmentRange { get; private set; }

        public int startKeyIndex { get; private set; }

        public int endKeyIndex { get; private set; }

        public FloatCurve curve { get; private set; }

        KeyInfo startKeyInfo = new KeyInfo();
        /// <summary>
        /// Each access re-reads the key from the curve. If the index fails the range check against
        /// keyCount, the last cached value is returned instead, which starts as a default KeyInfo.
        /// </summary>
        public ref KeyInfo startKey => ref GetStartKey();
        KeyInfo endKeyInfo = new KeyInfo();
        public ref KeyInfo endKey => ref GetEndKey();

        public TimeRangeLong limitRange { get; private set; }

        public BoolCurveSegment(FloatCurve curve, int startKeyIndex, int endKeyIndex) {
            this.curve = curve;
            this.startKeyIndex = startKeyIndex;
            this.endKeyIndex = endKeyIndex;
            // The range is fixed here from the two key times, and later key moves do not update
            // it.
            segmentRange = new TimeRangeLong(startKey.time, endKey.time);
        }

        public ref KeyInfo GetStartKey() {
            if (Mathf.IsInRange(startKeyIndex, curve.keyCount)) {
                curve.GetKeyInfo(startKeyIndex, ref startKeyInfo);
            }

            return ref startKeyInfo;
        }
        public ref KeyInfo GetEndKey() {
            if (Mathf.IsInRange(endKeyIndex, curve.keyCount)) {
                curve.GetKeyInfo(endKeyIndex, ref endKeyInfo);
            }

            return ref endKeyInfo;
        }

        public void SetStartEndLimits(TimeLong start, TimeLong end) {
            limitRange = new TimeRangeLong(start, end);
        }

    }
}
