using Entities.Persistence;
using Entities.Persistence.Texture;
using EntitiesExporters.Export;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene.Persistence;

namespace StudioRuntimes
{
    /// <summary>
    /// An opened scene: its ids, its world and the edits and exports made on it.
    /// </summary>
    public interface IStudioScene : IStudioSceneCommands, IStudioCommandStack
    {
        TeamId teamId { get; }
        ProjectId projectId { get; }
        SceneId sceneId { get; }
        World world { get; }

        TaskManagement.ITask ScheduleExportTask(IScenePersistence scenePersistence, LocalTextureLibrary localTextureLibrary, ExportTask task);
    }
}
