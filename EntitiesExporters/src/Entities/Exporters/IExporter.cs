/*
 * Contract for disposable exporters that export a World per ExportTask, reporting float progress.
 */
using System;
using Entities.Persistence;
using EntitiesExporters.Export;

namespace Entities.Exporters
{
    public interface IExporter : IDisposable
    {
        void Export(World world, ExportTask exportTask, IProgress<float> progressor);
        
        void Dispose();
    }

}
