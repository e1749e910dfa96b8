using System;
using System.Threading.Tasks;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene.Persistence;

namespace StudioRuntimes
{
    /// <summary>
    /// Scene persistence factory that hands each team, project and scene id to the delegate it was
    /// built with.
    /// </summary>
    public class DelegateScenePersistenceFactory<T> : IScenePersistenceFactory where T : IScenePersistence
    {
        private readonly Func<TeamId, ProjectId, SceneId, Task<T>> _create;

        public DelegateScenePersistenceFactory(Func<TeamId, ProjectId, SceneId, Task<T>> create)
        {
            _create = create ?? throw new ArgumentNullException(nameof(create));
        }

        public async Task<IScenePersistence> Create(TeamId teamId, ProjectId projectId, SceneId sceneId) => await _create(teamId, projectId, sceneId);
    }
}
