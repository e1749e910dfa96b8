/*
 * Wraps the FBX file-format enum in a sequence that yields each of its defined values, in the same
 * way as the file-version enumerable.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Exporters.FBX.Enumerables
{
    public class FbxFormatEnumerable : IEnumerable<EntitiesExporters.FbxSdkWrapper.FBXFileFormat>
    {
        public IEnumerator<EntitiesExporters.FbxSdkWrapper.FBXFileFormat> GetEnumerator()
        {
            // Values come in ascending order of their underlying numbers, fetched afresh on each
            // enumeration.
            foreach (EntitiesExporters.FbxSdkWrapper.FBXFileFormat format in Enum.GetValues(typeof(EntitiesExporters.FbxSdkWrapper.FBXFileFormat)))
            {
                yield return format;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
