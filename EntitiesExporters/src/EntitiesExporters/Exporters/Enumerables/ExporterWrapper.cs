/*
 * Describes one export format by display name, enum kind, file extensions and whether it supports
 * several actors, and runs exports in that format. Export asks CreateExporter for a new exporter
 * that matches the enum kind. It passes that exporter the world, the task and the progress
 * reporter, and disposes of it when the call returns or throws, so no exporter state is carried
 * from one export to the next.
 */
using Entities.Abstractions.Helper;
using Entities.Exporters;
using Entities.Exporters.FBX;
using Entities.Persistence;
using EntitiesExporters.Exporters.GLTF;
using EntitiesExporters.Export;
using System;

namespace EntitiesExporters.Exporters.Enumerables
{
    public class ExporterWrapper
    {
        public string Name { get; private set; }
        public ExporterEnum ExporterType { get; private set; }
        public string[] Extensions { get; private set; }
        public bool SupportMultiActors { get; private set; }

        public ExporterWrapper(string name, ExporterEnum type, string[] extensions, bool supportMultiActors)
        {
            Name = name;
            ExporterType = type;
            Extensions = extensions;
            SupportMultiActors = supportMultiActors;
        }
        public void Export(World world, ExportTask options, IProgress<float> progressor)
        {
            using (IExporter exporter = CreateExporter())
            {
                exporter.Export(world, options, progressor);
            }
        }
        /// <summary>
        /// Each case builds a new exporter with the shared logger; the GLTF exporter gets its
        /// binary flag set to false, so it writes .gltf text output.
        /// </summary>
        private IExporter CreateExporter()
        {
            switch (ExporterType)
            {
                case ExporterEnum.FbxExporter:
                    return new FBXExporter(Entities.Abstractions.Helper.Logger.GetLogger());
                case ExporterEnum.BvhExporter:
                    return new BVHExporter(Entities.Abstractions.Helper.Logger.GetLogger());
                case ExporterEnum.GLTFExporter:
                    return new GLTFExporter(Entities.Abstractions.Helper.Logger.GetLogger(), false);
                // Any enum value without a case here throws InvalidEnumArgumentException before an
                // export starts.
                default:
                    throw new System.ComponentModel.InvalidEnumArgumentException("The provided exporterType doesn't have a correspondent class in the Factory");
            }
        }
    }
}
