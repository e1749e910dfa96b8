/*
 * Exposes a fixed list of three export formats built in the constructor. FBX and GLTF are marked
 * as supporting several actors and BVH is not; GLTF lists both .gltf and .glb. Each enumeration
 * yields the same wrapper instances in that order.
 */
using System.Collections;
using System.Collections.Generic;

namespace EntitiesExporters.Exporters.Enumerables
{
    public class ExportersEnumerable : IEnumerable<ExporterWrapper>
    {
        private readonly List<ExporterWrapper> _exporters;

        public ExportersEnumerable()
        {
            _exporters = new List<ExporterWrapper>
            {
                new ExporterWrapper("Fbx Exporter", ExporterEnum.FbxExporter, new string[] { ".fbx" }, true),
                new ExporterWrapper("Bvh Exporter", ExporterEnum.BvhExporter , new string[] { ".bvh" }, false),
                new ExporterWrapper("GLTF Exporter", ExporterEnum.GLTFExporter , new string[] { ".gltf", ".glb" }, true)
            };
        }

        public IEnumerator<ExporterWrapper> GetEnumerator()
        {
            foreach (ExporterWrapper exporter in _exporters)
            {
                yield return exporter;
            }
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
