/*
 * Helpers for entities and boolean time curves: removing an entity from its world, and collapsing
 * runs of consecutive keys with equal boolean values so that only the first key of each run
 * remains.
 */
using System;

using Entities.Animation.Curves;
using Entities.Animation.Keys.TimeKeys;

namespace Entities.Functions {
    public static class EntityMethodsLibrary {
        public static void RemoveFromWorld(Entity entity) => entity.world.Remove(entity);

        [Obsolete("This should be replaced by equivalent features in LACS.")]
        public static void DeleteContinuousKeysWithSameValue(TimeCurve curve) {
            int lastIndex = curve.keyCount - 1;

            // Walks backwards so removing key i does not shift the indices still to be visited,
            // comparing each key with the one before it. Values are cast to bool, so keys holding
            // other types throw.
            for (int i = lastIndex; i >= 1; i--) {
                TimeCurveKey key = curve.GetKeyAt(i);
                TimeCurveKey previousKey = curve.GetKeyAt(i - 1);

                if ((bool)key.GetValue() == (bool)previousKey.GetValue()) {
                    curve.RemoveKey(key);
                }
            }
        }

        [Obsolete("This should be replaced by equivalent features in LACS.")]
        public static void DeleteContinuousKeysWithSameValueFromLastToCount(TimeCurve curve, int count) {
            int lastIndex = curve.keyCount - 1;
            // Limits the scan to the last count keys and clamps at index 1 so a previous key
            // always exists; e.g. 10 keys and count 3 check indices 9, 8 and 7, while count 0
            // checks none.
            int firstIndex = Math.Max(curve.keyCount - count, 1);

            for (int i = lastIndex; i >= firstIndex; i--) {
                TimeCurveKey key = curve.GetKeyAt(i);
                TimeCurveKey previousKey = curve.GetKeyAt(i - 1);

                if ((bool)key.GetValue() == (bool)previousKey.GetValue()) {
                    curve.RemoveKey(key);
                }
            }
        }
    }
}
