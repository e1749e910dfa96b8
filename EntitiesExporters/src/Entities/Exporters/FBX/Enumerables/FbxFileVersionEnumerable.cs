/*
 * Wraps the FBX file-version enum in a sequence that yields each of its defined values, for
 * callers that need to list or bind them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Exporters.FBX.Enumerables
{
    public class FbxFileVersionEnumerable : IEnumerable<EntitiesExporters.FbxSdkWrapper.FBXFileVersion>
    {
        public IEnumerator<EntitiesExporters.FbxSdkWrapper.FBXFileVersion> GetEnumerator()
        {
            // Enum.GetValues runs again on every enumeration, lazily through the iterator, and
            // returns values in ascending order of their underlying numbers.
            foreach (EntitiesExporters.FbxSdkWrapper.FBXFileVersion format in Enum.GetValues(typeof(EntitiesExporters.FbxSdkWrapper.FBXFileVersion)))
            {
                yield return format;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
