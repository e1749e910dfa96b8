/*
 * Generic importer contract that reads a World from a file name or a MemoryStream, either async or
 * blocking, with options of type T and optional cancellation.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Entities.Persistence;

namespace EntitiesExporters.Importers
{
    public interface IImporter<T>
    {
        Task<World> ReadWorldAsync(string filename, T options, CancellationToken token = default);
        Task<World> ReadWorldAsync(MemoryStream stream, T options, CancellationToken token = default);
        World ReadWorldSync(string filename, T options, CancellationToken token = default);
        World ReadWorldSync(MemoryStream stream, T options, CancellationToken token = default);
    }
}
