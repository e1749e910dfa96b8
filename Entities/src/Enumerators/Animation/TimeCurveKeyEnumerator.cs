/*
 * Exposes the keys of a TimeCurve as an IEnumerable and fetches each key by index, from 0 to
 * keyCount - 1, as iteration advances.
 */
using System.Collections;
using System.Collections.Generic;
using Entities.Animation.Curves;
using Entities.Animation.Keys.TimeKeys;

namespace Entities.Enumerators.Animation
{
    public class TimeCurveKeyEnumerator : IEnumerable<TimeCurveKey>
    {
        public TimeCurveKeyEnumerator(TimeCurve curve)
        {
            this.curve = curve;
        }

        protected readonly TimeCurve curve;

        public IEnumerator<TimeCurveKey> GetEnumerator()
        {
            // A null curve yields an empty sequence. keyCount is read on every step, so adding or
            // removing keys during iteration changes how many keys are yielded.
            if (curve != null)
            {
                for (var i = 0; i < curve.keyCount; i++)
                {
                    yield return curve.GetKeyAt(i);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
