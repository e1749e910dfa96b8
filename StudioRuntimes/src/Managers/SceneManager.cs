/*
 * Keeps a cache of loaded studio scenes keyed by scene id and tracks which one is active.
 * OpenScene builds and loads a scene on first request, marks it active, subscribes the session
 * notifier to that scene's asset events and raises onSceneLoaded. UnloadScene reverses this, and
 * drops the notifier subscription only when the scene is the active one. Asset events from the
 * notifier are acted on only for the active scene, where Action creations by other users lead to
 * scene notifications. The constructor attaches the notifier handler and Dispose detaches it.
 */
using Entities.Abstractions.Helper;
using Entities.Helper;
using Entities.Persistence.Texture;
using BeldaRel;
using BeldaRel.ObjectPersistence;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Scene;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EntityTypes;

namespace StudioRuntimes.Managers;

/// <summary>
/// Class for opening and unloading studio scenes, keeping track of the active scene
/// and reacting to scene asset events for it.
/// </summary>
public class SceneManager : ISceneManager, IDisposable
{
    private static readonly ILogger s_logger = Logger.GetLogger<SceneManager>();

    public event EventHandler<IStudioScene>? onSceneLoaded;
    public event EventHandler<string>? onSceneUnloaded;

    public SceneId? activeSceneId { get; private set; }

    /// <summary>
    /// Entries stay here after another scene is opened; only UnloadScene or a failed load in
    /// OpenScene removes one, so several scenes can be loaded while one is active.
    /// </summary>
    private readonly Dictionary<SceneId, StudioScene> _sceneIdToStudioSceneDictionary = new();

    private readonly ILogger _logger;
    private readonly Session _session;

    internal SceneManager(ILogger logger, Session session, TempPersistence persistence, LocalTextureLibrary localTextureLibrary)
    {
        _logger = logger.ForContext<SceneManager>();
        _session = session;
        _session.notifier.onSceneAssetEvent += Notifier_onSceneAssetEvent;
    }

    public void Dispose()
    {
        _session.notifier.onSceneAssetEvent -= Notifier_onSceneAssetEvent;
    }

    /// <summary>
    /// Returns null both when no scene is active and when the active id has no cached scene.
    /// </summary>
    public StudioScene? GetActiveStudioScene() => activeSceneId != null && _sceneIdToStudioSceneDictionary.TryGetValue(activeSceneId, out var scene) ? scene : null;

    public IStudioScene? GetActiveIStudioScene() => GetActiveStudioScene();

    public StudioScene? GetSceneFromId(SceneId sceneId)
    {
        if (_sceneIdToStudioSceneDictionary.ContainsKey(sceneId) == false)
            return null;
        return _sceneIdToStudioSceneDictionary[sceneId];
    }

    /// <summary>
    /// Exceptions escaping an async void method cannot be awaited by whoever raised the event, so
    /// every failure from the handler is caught and logged here instead.
    /// </summary>
    private async void Notifier_onSceneAssetEvent(object? sender, RmpAsset rmpAsset)
    {
        try
        {
            await SceneAssetEventHandlerLocal(rmpAsset, rmpAsset.operation.ToOperation());
        }
        catch (Exception ex)
        {
            s_logger.Error(ex, $"[SceneManager] AssetEventHandlerLocal threw an exception, see following log:");
        }
    }

    private async Task SceneAssetEventHandlerLocal(RmpAsset asset, RmpOperation operation)
    {
        // Events for a scene other than the active one, or for one missing from the cache, are not
        // handled but are still logged below.
        if (asset.scene_id == activeSceneId && _sceneIdToStudioSceneDictionary.TryGetValue(asset.scene_id, out StudioScene scene))
        {
            // The incoming type is matched against the enum member name in upper case, so
            // RmpAssetType.Action must arrive as "ACTION".
            if (asset.asset_type == nameof(RmpAssetType.Action).ToUpper())
            {
                // For now, prevent the same client as an operation gets broadcasted with created_by set to itself, instead SceneAPI.AddSceneAction is uses it to show notifications.
                if (asset.created_by != _session.userId
                       && operation == RmpOperation.Create)
                    await scene.HandleSceneAssetCreateNotifications(asset);
            }
        }
        s_logger.Information($"[SceneManager] SceneAssetEventHandlerLocal: User:{_session.userId} Received message:{operation}:{asset.AssetType}:{asset.asset_id} and  folderPath:{asset.folder_path}");
    }


    /// <summary>
    /// - Loads a local scene based on the scene id in sceneAPI.
    /// </summary>
    /// <param name="sceneAPI"> Information about the scene you want to load.</param>
    /// <param name="progress"> Optional progress reporter.</param>
    /// <returns></returns>
    internal async Task<StudioScene> OpenScene(SceneAPI sceneAPI, IProgress<float>? progress = null)
    {
        progress?.Report(0.02f);
        // A scene that is already cached is not reloaded; the method goes straight to making it
        // active, subscribing and raising onSceneLoaded again.
        if (_sceneIdToStudioSceneDictionary.ContainsKey(sceneAPI.SceneId) == false)
        {

            // The scene is cached before loading, so the catch below has to remove it again, or a
            // later open would return a scene whose load failed.
            var studioScene = new StudioScene(_logger, sceneAPI);
            _sceneIdToStudioSceneDictionary.Add(sceneAPI.SceneId, studioScene);

            try
            {
                // Task.Run moves the world load onto a thread-pool thread; the caller still awaits
                // its completion and gets any exception it throws.
                await Task.Run(async () =>
                {
                    await studioScene.LoadWorld(progress);
                });
            }
            catch
            {
                _sceneIdToStudioSceneDictionary.Remove(sceneAPI.SceneId);
                throw;
            }
            // Only runs for a freshly loaded scene; reopening a cached scene does not reset
            // playback to zero.
            studioScene.world.PlaybackAtTime(EntityTypes.TimeLong.zero);
        }

        activeSceneId = sceneAPI.SceneId;
        // Not awaited, so onSceneLoaded may be raised before the subscription has finished.
        _session.notifier.SubscribeToSceneAssetEvents(sceneAPI.SceneId).FireAndForgetExecute();
        progress?.Report(1.0f);
        onSceneLoaded?.Invoke(this, _sceneIdToStudioSceneDictionary[sceneAPI.SceneId]);

        return _sceneIdToStudioSceneDictionary[sceneAPI.SceneId];
    }

    internal void UnloadScene(SceneId sceneId)
    {
        if (!_sceneIdToStudioSceneDictionary.TryGetValue(sceneId, out var studioScene))
        {
            throw new KeyNotFoundException($"Scene with id {sceneId} is not loaded");
        }

        // Only the active scene holds the notifier subscription, so unloading an inactive scene
        // leaves event delivery for the active one in place.
        bool isActiveScene = sceneId.Equals(activeSceneId);
        if (isActiveScene)
        {
            // Stop listening to socket events for this scene
            _session.notifier.UnsubscribeToSceneAssetEvents();
        }

        // Raised before Dispose and removal, so handlers still find the scene in the cache and not
        // yet disposed.
        onSceneUnloaded?.Invoke(this, sceneId.Value);

        studioScene.Dispose();
        _sceneIdToStudioSceneDictionary.Remove(sceneId);
        // Cleared only when the unloaded scene was the active one.
        if (isActiveScene)
            activeSceneId = null;
    }
}
