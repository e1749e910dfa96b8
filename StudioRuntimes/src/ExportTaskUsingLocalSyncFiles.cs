/*
 * Builds an in-memory World from a scene's locally synced assets and hands it to the exporter that
 * matches the export options. ExecuteTask blocks on AssembleExportWorld, which loads the scene
 * data and then loads every entity, action, clip and clip group asset into a new World. It then
 * calls OnDeserialize, replays each asset's recorded property changes up to a fixed timestamp,
 * resolves world dependencies and points material textures at local files. Assembly reports
 * progress from 0 to 0.2, and the exporter's own progress is rescaled into 0.2 to 1. Cancellation
 * is checked between assets and before exporting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.ClipPlayer;
using Entities.Components.Material;
using Entities.Connection;
using Entities.Enumerators;
using Entities.Persistence;
using Entities.Persistence.Texture;
using EntitiesExporters.Exporters.Enumerables;
using EntitiesExporters.Helper;
using EntityMathematics;
using EntityTypes.Texture;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using TaskManagement;

namespace StudioRuntimes
{
    /// <summary>
    /// Runs as an ITask; all inputs are fixed in the constructor, so each run uses the same asset
    /// lists and timestamp.
    /// </summary>
    public class ExportTaskUsingLocalSyncFiles : ITask
    {
        private readonly IScenePersistence _scenePersistence;
        private readonly LocalTextureLibrary _localTextureLibrary;
        private readonly TeamId _teamId;
        private readonly ProjectId _projectId;
        private readonly SceneId _sceneId;
        private readonly EntitiesExporters.Export.ExportTask _exportTask;
        /// <summary>
        /// Upper bound for replayed modifications: changes stamped after it are dropped in
        /// ApplyModifications.
        /// </summary>
        private readonly long _timestamp;
        private readonly AssetId[] _clipAssetIds;
        private readonly AssetId[] _clipGroupAssetIds;
        private readonly AssetId[] _actionAssetIds;
        private readonly AssetId[] _entityAssetIds;

        /// <summary>
        /// Assembly fills the first fifth of overall progress, from 0 to 0.2, and the exporter
        /// fills the rest.
        /// </summary>
        private readonly float _assembleProgressStart = 0f;
        private readonly float _assembleProgressEnd   = 0.2f;

        public ExportTaskUsingLocalSyncFiles(
            IScenePersistence scenePersistence, LocalTextureLibrary localTextureLibrary,
            TeamId teamId, ProjectId projectId, SceneId sceneId,
            EntitiesExporters.Export.ExportTask exportTask, long timestamp,
            AssetId[] clipAssetIds, AssetId[] clipGroupAssetIds, AssetId[] actionAssetIds, AssetId[] entityAssetIds
        )
        {
            _scenePersistence     = scenePersistence;
            _localTextureLibrary  = localTextureLibrary;
            _teamId               = teamId;
            _projectId            = projectId;
            _sceneId              = sceneId;
            _exportTask           = exportTask;
            _timestamp            = timestamp;
            _clipAssetIds         = clipAssetIds;
            _clipGroupAssetIds    = clipGroupAssetIds;
            _actionAssetIds       = actionAssetIds;
            _entityAssetIds       = entityAssetIds;
        }

        public void ExecuteTask(IProgress<float> progressor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blocks the calling thread until assembly finishes; GetResult rethrows the original
            // exception, including OperationCanceledException, rather than an AggregateException.
            var exportWorld      = AssembleExportWorld(_scenePersistence, progressor, cancellationToken).GetAwaiter().GetResult();
            var exporterEnum     = _exportTask.Options.ToExporterEnum();
            var exporterFound = false;
            cancellationToken.ThrowIfCancellationRequested();
            // Only the first exporter whose type matches is used; the break stops the search
            // there.
            foreach (var exporter in new ExportersEnumerable())
            {
                if (exporter.ExporterType != exporterEnum) continue;

                exporterFound = true;

                // With no progressor, the exporter gets null and no progress is forwarded.
                if(progressor == null) exporter.Export(exportWorld, _exportTask, null);
                else
                {
                    // Progress<float> raises ProgressChanged through the synchronization context
                    // captured here, or on the thread pool when there is none, so forwarded
                    // reports may arrive after Export returns.
                    var progressConversion = new Progress<float>();
                    progressConversion.ProgressChanged += (_, v) =>
                    {
                        // Rescales exporter progress v into the remaining range: for example v =
                        // 0.5 reports 0.2 + 0.8 * 0.5 = 0.6. Values of zero or below are not
                        // forwarded.
                        if (v > 0) progressor.Report(_assembleProgressEnd + (1 - _assembleProgressEnd) * v);
                    };
                    exporter.Export(exportWorld, _exportTask, progressConversion);
                }

                break;
            }
            // Reached only when no exporter matched the exporter type derived from the options.
            if (!exporterFound) throw new ExporterNotFoundException();
        }

        private async Task<World> AssembleExportWorld(IScenePersistence scenePersistence, IProgress<float> progressor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Task 1: Assembling the export world:
            await scenePersistence.LoadSceneData(_teamId, _projectId, _sceneId);

            // Every asset is visited twice, once to load and once to replay modifications, hence
            // the factor of 2. Example: 3 entities, 1 action, 0 clips and 1 clip group give 10
            // steps, and the first step reports Lerp(0, 0.2, 1/10) = 0.02. With all arrays empty
            // no step runs, so the zero count is never divided by.
            var totalCount = (_entityAssetIds.Length + _actionAssetIds.Length + _clipAssetIds.Length + _clipGroupAssetIds.Length) * 2f;
            float currentAt = 0;

            var exportableWorld = new World();

            // Loading order is entities, actions, clips, then clip groups; each load adds the
            // element to the world and deserializes it against what is already there.
            foreach (var assetId in _entityAssetIds)
            {
                await LoadAsset<Entity>(scenePersistence, exportableWorld, _teamId, _projectId, _sceneId, assetId, _timestamp);
                cancellationToken.ThrowIfCancellationRequested();
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, (currentAt += 1) / totalCount));
            }

            foreach (var assetId in _actionAssetIds)
            {
                await LoadAsset<BaseAction>(scenePersistence, exportableWorld, _teamId, _projectId, _sceneId, assetId, _timestamp);
                cancellationToken.ThrowIfCancellationRequested();
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, (currentAt += 1) / totalCount));
            }

            foreach (var assetId in _clipAssetIds)
            {
                await LoadAsset<BaseClip>(scenePersistence, exportableWorld, _teamId, _projectId, _sceneId, assetId, _timestamp);
                cancellationToken.ThrowIfCancellationRequested();
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, (currentAt += 1) / totalCount));
            }

            foreach (var assetId in _clipGroupAssetIds)
            {
                await LoadAsset<ClipGroup>(scenePersistence, exportableWorld, _teamId, _projectId, _sceneId, assetId, _timestamp);
                cancellationToken.ThrowIfCancellationRequested();
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, (currentAt += 1) / totalCount));
            }


            // Runs only after all four kinds of asset are in the world, which the note in
            // LoadAsset depends on.
            exportableWorld.OnDeserialize();

            // Modifications are replayed after OnDeserialize and in the same kind order as
            // loading, so they apply to a fully populated world.
            foreach (var assetId in _entityAssetIds)
            {
                await ApplyModifications<Entity>(scenePersistence, exportableWorld, _teamId, _projectId, _sceneId, assetId, _timestamp);
                cancellationToken.ThrowIfCancellationRequested();
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, (currentAt += 1) / totalCount));
            }
            
            foreach (var assetId in _actionAssetIds)
            {
                await ApplyModifications<BaseAction>(scenePersistence, exportableWorld, _teamId, _projectId, _sceneId, assetId, _timestamp);
                cancellationToken.ThrowIfCancellationRequested();
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, (currentAt += 1) / totalCount));
            }
            
            foreach (var assetId in _clipAssetIds)
            {
                await ApplyModifications<BaseClip>(scenePersistence, exportableWorld, _teamId, _projectId, _sceneId, assetId, _timestamp);
                cancellationToken.ThrowIfCancellationRequested();
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, (currentAt += 1) / totalCount));
            }
            
            foreach (var assetId in _clipGroupAssetIds)
            {
                await ApplyModifications<ClipGroup>(scenePersistence, exportableWorld, _teamId, _projectId, _sceneId, assetId, _timestamp);
                cancellationToken.ThrowIfCancellationRequested();
                progressor?.Report(Mathf.Lerp(_assembleProgressStart, _assembleProgressEnd, (currentAt += 1) / totalCount));
            }
            
            // Runs after every replay loop, so it sees the world with all filtered changes
            // applied.
            exportableWorld.ResolveWorldDependencies();

            UpdateTexturesLocalPaths(exportableWorld);

            cancellationToken.ThrowIfCancellationRequested();
            return exportableWorld;
        }
        
        /// <summary>
        /// Obtain md5 sum from textures in the world and update the path in the world hierarchy.
        /// </summary>
        private void UpdateTexturesLocalPaths(World world)
        {
            foreach (var rootEntity in world.RootEntities)
            {
                // Walks every entity in each root's hierarchy, not just the roots.
                foreach (var entity in new AllEntitiesInHierarchyEnumerable(rootEntity))
                {
                    var materialComponents = entity.GetComponents<MaterialComponent>();
                    // Entities without material components are skipped.
                    if(materialComponents == null) continue;

                    foreach (var mat in materialComponents)
                    {
                        // Values are copied into a list first, since the inner loop writes back
                        // into the same textures collection by key.
                        var textures = mat.textures.Values.ToList();
                        foreach (var tex in textures)
                        {
                            // Each texture is replaced by one whose path comes from the local
                            // texture library, looked up by md5; type, asset id, texture id and
                            // md5 are carried over, and it is stored under its own type key.
                            mat.textures[tex.type] = new Texture(_localTextureLibrary.GetLocalTexturePath(tex.md5), 
                                                                 tex.type, 
                                                                 tex.assetId, tex.textureId,
                                                                 tex.md5);
                        }
                    }
                }
            }
        }

        private async Task<T> LoadAsset<T>(IScenePersistence scenePersistence, World world, TeamId teamid, ProjectId projectId, SceneId sceneId,
                                           AssetId assetId, long timestamp) where T : SceneElement
        {
            // A null result is treated as a hard failure that aborts assembly.
            T sceneElement = await scenePersistence.LoadSceneAsset<T>(teamid, projectId, sceneId, assetId, null);
            if (sceneElement == null)
                throw new InvalidOperationException($"LoadSceneAsset returned null for teamid={teamid}, projectid={projectId}, sceneid={sceneId}, assetid={assetId} and T={nameof(T)}");

            world.Add(sceneElement); //NOTE: this need to be done before OnDeserialize otherwise the worldDependencies fail.
            
            // Clips and actions deserialize against the world; an entity deserializes itself and
            // every descendant, each given the world first.
            if (sceneElement is BaseClip clip)
            {
                clip.Deserialize(world);
            }

            if (sceneElement is BaseAction action)
            {
                action.Deserialize(world);
            }
            
            if (sceneElement is Entity entity)
            {
                foreach (var entity_i in new AllEntitiesInHierarchyEnumerable(entity))
                {
                    entity_i.SetWorldAndDeserialize(world);
                }
            }

            // AssembleExportWorld does not use the returned element.
            return sceneElement;
        }

        private async Task ApplyModifications<T>(IScenePersistence scenePersistence, World world, TeamId teamid, ProjectId projectId, SceneId sceneId,
                                                 AssetId assetId, long timestamp) where T : SceneElement
        {
            // Fetches the asset's recorded modifications, which are then narrowed to the export
            // timestamp.
            var modifications = await scenePersistence.LoadSceneAssetModifications(teamid, projectId, sceneId, assetId, -1);
            
            // Keeps changes at or before the export timestamp, then orders by timestamp with ties
            // broken by Index; both steps replace the list on the loaded object. Example: with
            // timestamp 6 and changes (t5, Index 1), (t3, Index 2), (t3, Index 0), (t9, Index 0),
            // t9 is dropped and the rest apply as (t3, 0), (t3, 2), (t5, 1).
            modifications.assetChanges = modifications.assetChanges
                                                      .FindAll(x => x.timestamp <= timestamp);
            modifications.assetChanges = modifications.assetChanges.OrderBy(x => x.timestamp)
                                                      .ThenBy(x => x.Index).ToList();

            foreach (var modification in modifications.assetChanges)
            {
                SerializedPropertyChange change = modification.propertyChange;
                world.ApplyChange(change);
            }
        }
        
        public override string ToString()
        {
            // Identifies the task by the export's file name.
            return _exportTask.FileName;
        }
    }
}
