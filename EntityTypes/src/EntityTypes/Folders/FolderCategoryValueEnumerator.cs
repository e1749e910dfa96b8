/*
 * Yields the FolderCategory values, read once by Enum.GetValues at construction and cast back from
 * the untyped Array on every pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace EntityTypes.Folders
{
    public class FolderCategoryValueEnumerator : IEnumerable<FolderCategory>
    {
        /// <summary>
        /// Despite its name, this holds enum values, not names.
        /// </summary>
        private Array cachedNames;

        public FolderCategoryValueEnumerator()
        {
            cachedNames = Enum.GetValues(typeof(FolderCategory));
        }

        public IEnumerator<FolderCategory> GetEnumerator()
        {
            foreach (var value in cachedNames)
            {
                yield return (FolderCategory) value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
