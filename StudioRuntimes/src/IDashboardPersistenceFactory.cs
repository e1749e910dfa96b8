/*
 * Creates the dashboard persistence for a given team ID, asynchronously.
 */
using System.Threading.Tasks;
using StudioRuntimes.FileAPI.Dashboard.Persistence;

namespace StudioRuntimes
{
    public interface IDashboardPersistenceFactory
    {
        public Task<IDashboardPersistence> Create(GarmeDor.models.ValueObjects.TeamId teamId);
    }
}
