using System;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Declares the active scene's id and lookup, with a loaded event carrying the scene and an
    /// unloaded event carrying a string.
    /// </summary>
    public interface ISceneManager
    {
        event EventHandler<IStudioScene> onSceneLoaded;
        event EventHandler<string> onSceneUnloaded;

        SceneId activeSceneId { get; }

        IStudioScene GetActiveIStudioScene();
    }
}
