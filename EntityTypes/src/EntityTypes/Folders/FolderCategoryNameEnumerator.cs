/*
 * Yields the names of the FolderCategory enum, read once by Enum.GetNames when the enumerator
 * object is built and replayed on each pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace EntityTypes.Folders
{
    public class FolderCategoryNameEnumerator : IEnumerable<string>
    {
        private string[] cachedNames;

        public FolderCategoryNameEnumerator()
        {
            cachedNames = Enum.GetNames(typeof(FolderCategory));
        }

        public IEnumerator<string> GetEnumerator()
        {
            // Each foreach over this object walks the same cached array, in the order
            // Enum.GetNames returned it.
            foreach (var value in cachedNames)
            {
                yield return value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
