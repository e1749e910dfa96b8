using System;
using System.Threading.Tasks;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Dashboard.Persistence;

namespace StudioRuntimes
{
    /// <summary>
    /// Dashboard persistence factory that hands each team id to the delegate it was built with.
    /// </summary>
    public class DelegateDashboardPersistenceFactory<T> : IDashboardPersistenceFactory where T : IDashboardPersistence
    {
        private readonly Func<TeamId, Task<T>> _create;

        public DelegateDashboardPersistenceFactory(Func<TeamId, Task<T>> create)
        {
            _create = create ?? throw new ArgumentNullException(nameof(create));
        }

        public async Task<IDashboardPersistence> Create(TeamId teamId) => await _create(teamId);
    }
}
