/*
 * Searches sorted lists of floats, bytes or items exposing a float or byte key. The closest-index
 * variants return an index holding the value, or else the last element below it; they return -1
 * when every element is larger or the list is empty. The exact variant returns -1 on any miss. All
 * of them assume ascending order.
 */
using System.Collections.Generic;
using EntityTypes;

namespace Entities.Helper
{
    public class SearchUtils
    {
        /// <summary>
        /// Runs a binary search on GetSearchableValue. For example, with keys 1, 3, 5 and value 4,
        /// mid 1 holds 3, low moves to 2, and the neighbour check returns 1.
        /// </summary>
        public static int FindClosestIndexBinarySearch<T>(IList<T> data, float value) where T : IFloatSearchable
        {
            int low = 0;
            int high = data.Count - 1;
            int mid = 0;  
            while (high >= low)
            {
                mid = (low + high) / 2;
                if (data[mid].GetSearchableValue() < value)
                {
                    low = mid + 1;
                }
                if (data[mid].GetSearchableValue() > value)
                {
                    high = mid - 1;
                }
                // An exact match returns at once. With duplicate keys this can be any of the equal
                // entries, not necessarily the first or last.
                if (data[mid].GetSearchableValue() == value)
                {
                    return mid;
                }

                // Stops early once the element at mid is at most the value and its successor is
                // larger or absent. With keys 1, 3, 5 and value 6, mid 2 holds 5 and has no
                // successor, so 2 is returned.
                if (data[mid].GetSearchableValue() <= value && (mid + 1 == data.Count || data[mid + 1].GetSearchableValue() > value))
                {
                    return mid;
                }

            }
            // Reached only when value is below the first element or the list is empty; e.g. keys
            // 1, 3, 5 with value 0 narrow high to -1.
            return -1;
        }

        /// <summary>
        /// Same algorithm as the generic float overload, applied directly to the floats.
        /// </summary>
        public static int FindClosestIndexBinarySearch(IList<float> data, float value)
        {
            int low = 0;
            int high = data.Count - 1;
            int mid = 0;  
            while (high >= low)
            {
                mid = (low + high) / 2;
                if (data[mid] < value)
                {
                    low = mid + 1;
                }
                if (data[mid] > value)
                {
                    high = mid - 1;
                }
                if (data[mid] == value)
                {
                    return mid;
                }

                if (data[mid] <= value && (mid + 1 == data.Count || data[mid + 1] > value))
                {
                    return mid;
                }

            }
            return -1;
        }

        /// <summary>
        /// Scans from the end and returns the last index whose value is at most the given one, so
        /// it needs no ordering. On sorted input with duplicates it picks the last equal entry,
        /// unlike the binary search.
        /// </summary>
        public static int FindClosestIndexLinearSearch(IList<float> data, float value)
        {
            for (int i = data.Count - 1; i >= 0; i--)
            {
                if (data[i] <= value)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Byte-keyed version of the closest search, with the same result rules.
        /// </summary>
        public static int FindClosestIndexBinarySearch<T>(IList<T> data, byte value) where T : IByteSearchable
        {
            int low = 0;
            int high = data.Count - 1;

            while (high >= low)
            {
                var mid = (low + high) / 2;
                if (data[mid].GetSearchableValue() < value)
                {
                    low = mid + 1;
                }
                if (data[mid].GetSearchableValue() > value)
                {
                    high = mid - 1;
                }
                if (data[mid].GetSearchableValue() == value)
                {
                    return mid;
                }

                if (data[mid].GetSearchableValue() <= value 
                    && (mid + 1 == data.Count 
                    || data[mid + 1].GetSearchableValue() > value))
                {
                    return mid;
                }
            }
            return -1;
        }

        /// <summary>
        /// Exact match only, with no closest fallback; e.g. keys 1, 3, 5 with value 4 return -1.
        /// </summary>
        public static int FindIndexBinarySearch<T>(IList<T> data, byte value) where T : IByteSearchable
        {
            int low = 0;
            int high = data.Count - 1;

            while (high >= low)
            {
                var mid = (low + high) / 2;
                if (data[mid].GetSearchableValue() < value)
                {
                    low = mid + 1;
                }
                if (data[mid].GetSearchableValue() > value)
                {
                    high = mid - 1;
                }
                if (data[mid].GetSearchableValue() == value)
                {
                    return mid;
                }
            }
            return -1;
        }
    }
}
