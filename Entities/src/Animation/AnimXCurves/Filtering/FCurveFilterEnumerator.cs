/*
 * Yields a fixed list of two curve-filter types, ButterworthFCurveFilter then SmoothFCurveFilter,
 * through both the generic and non-generic enumerators.
 */
using System.Collections;
using System.Collections.Generic;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class FCurveFilterEnumerator : IEnumerable<System.Type>
    {
        private readonly System.Type[] items = { typeof(ButterworthFCurveFilter), typeof(SmoothFCurveFilter) };

        public IEnumerator<System.Type> GetEnumerator()
        {
            foreach (var item in items)
            {
                yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
