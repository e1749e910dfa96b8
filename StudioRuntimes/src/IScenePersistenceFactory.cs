using System.Threading.Tasks;
using StudioRuntimes.FileAPI.Scene.Persistence;

namespace StudioRuntimes
{
    /// <summary>
    /// Opens the scene persistence for one team, project and scene, asynchronously.
    /// </summary>
    public interface IScenePersistenceFactory
    {
        public Task<IScenePersistence> Create(GarmeDor.models.ValueObjects.TeamId teamId, GarmeDor.models.ValueObjects.ProjectId projectId, GarmeDor.models.ValueObjects.SceneId sceneId);
    }
}
