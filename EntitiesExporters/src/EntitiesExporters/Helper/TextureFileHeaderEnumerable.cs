/*
 * Exposes a fixed list of texture file header byte sequences for enumeration, together with the
 * length of the longest one. That length bounds how many leading bytes a comparison against every
 * header needs.
 */
using System.Collections.Generic;
using Entities;
using Entities.Pipeline;
using EntitiesResources;
using Serilog;
using SharpGLTF.Schema2;
using EntitiesExporters.Exporters.Enumerables;
using EntitiesExporters.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EntitiesExporters.Helper
{
    public class TextureFileHeaderEnumerable : System.Collections.IEnumerable
    {
        private static readonly byte[] pngHeader = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly byte[] jpgHeader = new byte[] { 255, 216, 255 };
        private static readonly List<byte[]> headerHolder = new List<byte[]>() { pngHeader, jpgHeader };

        public int maximumHeaderLength { get; private set; }

        /// <summary>
        /// Scans every header, so with the current two arrays of lengths 8 and 3,
        /// maximumHeaderLength becomes 8.
        /// </summary>
        public TextureFileHeaderEnumerable()
        {
            maximumHeaderLength = 0;
            foreach(byte[] header_length in headerHolder)
            {
                if (header_length.Length > maximumHeaderLength) maximumHeaderLength = header_length.Length;
            }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            // NOTE: this returns the headers as IEnumerator(of byte[])
            foreach (var bytes in headerHolder)
            {
                yield return bytes;
            }
        }
    }
}
