/*
 * Connects a loaded World to a backend SceneAPI. Loading builds the world, applies stored property
 * changes, runs version migrations and wires every event handler. Each user edit becomes a command
 * passed to Do, and the SerializedPropertyChanges it produces are resolved to scene elements and
 * uploaded as asset modifications. Backend add, delete, update and sync notifications flow back
 * into the world, the folder lists and the asset maps. Members that touch world, the poller or the
 * live streamer need LoadWorld to have run first, and Dispose detaches what LoadWorld attached.
 * Undo and redo stack changes are mirrored into SceneCommands so they can be listed and jumped to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animator;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Material;
using Entities.Connection;
using static Entities.Connection.PropertyChangeObjectType;
using Entities.Events;
using Entities.ExposedDetails.DetailContainers;
using Entities.ExposedDetails.Methods;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Helper.Enums;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Persistence.Notifications;
using Entities.Persistence.Statistics;
using Entities.Persistence.Texture;
using Entities.Pipeline;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;
using EntitiesExporters.Importers.FBX;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.CoilPro;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Commands.LiveInputPairing;
using EntitiesUserFunctions.Commands.Transform;
using EntitiesUserFunctions.Commands.ActorProfile;
using EntitiesUserFunctions.Commands.Clip;
using EntitiesUserFunctions.Interfaces;
using Entities.Character;
using EntitiesUserFunctions.Commands.ExposedDetailCommands;
using EntityTypes;
using EntityTypes.Folders;
using Newtonsoft.Json;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.Exceptions;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Managers;
using StudioRuntimes.StudioUserFunctions;
using StudioRuntimes.Syncing;
using StudioRuntimes.TransformHandles;
using StudioRuntimes.TransformHandles.CoilPro;
using StudioRuntimes.TransformHandles.Locomotion;
using StudioRuntimes.TransformHandles.Retargeting;
using StudioRuntimes.Utilities;
using TaskManagement;


using Entities.Animation.Constraints;
using Entities.Enumerators;
using TimeCurve = Entities.Animation.Curves.TimeCurve;
using CommandAPICalibrationInput = EntityTypes.CommandApiTypes.CommandAPICalibrationInput;
using CommandAPIRecordingInput = EntityTypes.CommandApiTypes.CommandAPIRecordingInput;
using CommandAPITrackerInput = EntityTypes.CommandApiTypes.CommandAPITrackerInput;
using CommandAPILiveStreamInput = EntityTypes.CommandApiTypes.CommandAPILiveStreamInput;
using GarmeDor.models;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Animation.TimeTransform;
using JetBrains.Annotations;
using Studio.LiveStreamFrames;
namespace StudioRuntimes
{
    /// <summary>
    /// Most public edit methods build one command object and pass it to Do. That makes each edit an
    /// undo step, and its property changes reach the backend through
    /// EntitiesCommandManager_onCommandApplied. Folder, creation, deletion, import and export
    /// methods instead call sceneAPI directly and keep the asset maps below in step by hand.
    /// </summary>
    public class StudioScene : IStudioSceneCommands, IStudioScene, IStudioCommandStack, IDisposable
    {
        public event EventHandler<CommandAPICalibrationInput> onCalibrateCommand;

        /// <summary>
        /// Forwards a calibration request to subscribers with this scene as sender. Nothing in this
        /// class subscribes, so with no handlers the call does nothing.
        /// </summary>
        internal void InvokeCalibrateCommand(CommandAPICalibrationInput input)
        {
            onCalibrateCommand?.Invoke(this, input);
        }

        public event EventHandler<CommandAPIRecordingInput> onStartRecordingCommand;

        internal void InvokeStartRecording(CommandAPIRecordingInput input)
        {
            onStartRecordingCommand?.Invoke(this, input);
        }

        public event EventHandler<CommandAPIRecordingInput> onStopRecordingCommand;

        internal void InvokeStopRecording(CommandAPIRecordingInput input)
        {
            onStopRecordingCommand?.Invoke(this, input);
        }

        public event EventHandler<CommandAPITrackerInput> onTrackerCommand;

        internal void InvokeTracker(CommandAPITrackerInput input)
        {
            // Unlike the sibling Invoke methods, this one passes world as the sender, not this
            // scene. World_SetNewtonTrackerAttachment depends on that, because it ignores any
            // sender that is not a World. Before LoadWorld has set world, the sender is null and
            // that handler returns without acting.
            onTrackerCommand?.Invoke(world, input);
        }

        public event EventHandler<CommandAPILiveStreamInput> OnLiveStreamCommand;

        internal void InvokeLiveStreamCommand(CommandAPILiveStreamInput input)
        {
            OnLiveStreamCommand?.Invoke(this, input);
        }

        /// <summary>
        /// Never raised here. RetargetCustomCharacterToActorCommand and
        /// RemoveRetargetCustomCharacterFromActorCommand receive the event's delegate value at the
        /// moment the command is built, so a handler subscribed after that moment is not part of
        /// that command's copy.
        /// </summary>
        public event ActorSkinUpdated onActorRetargetUpdated;
        
        /// <summary>
        /// Raised only when an existing SceneCommands entry changes its undo or redo state. A newly
        /// added entry does not raise this event.
        /// </summary>
        public event EventHandler<StudioSceneCommand> onSceneCommandUpdated;
        /// <summary>
        /// Mirrors the command manager's undo and redo stacks as display entries. Each entry can
        /// hold an Action that jumps the stack to that command, and the list is kept in step by
        /// _entitiesCommandManager_onUndoRedoStackUpdated.
        /// </summary>
        public EventList<StudioSceneCommand> SceneCommands { get; } = new EventList<StudioSceneCommand>();

        /// <summary>
        /// Raised with this scene as sender by RaiseRemoteChangesApplied and by
        /// EntitiesSynchronizationManager_onSyncChangeApplied.
        /// </summary>
        public event EventHandler<SerializedPropertyChange> onRemoteChangesApplied;

        /// <summary>
        /// Raised by SceneAPI_onSyncRequested when a sync request names an asset that maps to a
        /// known scene element.
        /// </summary>
        public event EventHandler<SceneElementUpdatedArgs> onSceneElementUpdated;
        
        /// <summary>
        /// The only list registered in _folderCategoryToList, under FolderCategory.CLIPS. Every
        /// folder created through InitializeSceneFolder therefore ends up here.
        /// </summary>
        public EventList<StudioFolder> ClipFolders { get; }
        public TeamId teamId => sceneAPI.TeamId;
        public ProjectId projectId => sceneAPI.ProjectId;
        public SceneId sceneId => sceneAPI.SceneId;
        
        public bool isSyncing
        {
            get; internal set;
        }

        /// <summary>
        /// Null until LoadWorld assigns the loaded world, and set back to null by Dispose. Many
        /// members dereference it without a check.
        /// </summary>
        public World world { get; private set; }
        public LiveActionStatePoller LiveActionStatePoller { get; private set; }
        public WorldAnimatorController worldAnimatorController { get; private set; }
        public PostProcessAnimatorController postProcessController { get; private set; }
        public LiveDataStatisticsManager liveStatistics { get; private set; }
        /// <summary>
        /// Supplies the team, project and scene ids, and carries every backend call this class
        /// makes: loading, asset creation and deletion, folder moves and modification uploads.
        /// </summary>
        public SceneAPI sceneAPI { get; }

        internal readonly List<RmpAsset> _cachedIncomingDeleteNotifications = new List<RmpAsset>();
        /// <summary>
        /// Maps each loaded or created scene element to its backend asset record. Commands, export
        /// and deletion use it to find asset ids. Folder membership is read from the record's
        /// folder_id. Reverse lookups by asset id are linear scans over this dictionary.
        /// </summary>
        internal readonly Dictionary<ISceneElement, RmpAsset> _sceneElementToRmpAsset = new Dictionary<ISceneElement, RmpAsset>();
        /// <summary>
        /// Keyed by the RmpAsset instance, not by asset id. For that reason, a folder update has to
        /// remove the old key and insert the new asset object, as in
        /// HandleAssetUpdateNotifications.
        /// </summary>
        internal readonly Dictionary<RmpAsset, StudioFolder> _rmpAssetToFolder = new Dictionary<RmpAsset, StudioFolder>();
        /// <summary>
        /// Keyed by the clip group's own asset id, which is the last asset in the group.
        /// DeleteSceneElement uses that key to find the group record to delete.
        /// </summary>
        internal readonly Dictionary<AssetId, RmpAssetGroup> _clipGroupAssetIdToRmpAssetGroup = new Dictionary<AssetId, RmpAssetGroup>();
        /// <summary>
        /// Holds the concrete list for each storage category. FolderCategory.SCENE_WORLD is not a
        /// key; FindFolderById and FindFolderByName treat it as "search every registered category".
        /// </summary>
        private readonly Dictionary<FolderCategory, EventList<StudioFolder>> _folderCategoryToList = new Dictionary<FolderCategory, EventList<StudioFolder>>();

        private readonly EntitiesCommandManager _entitiesCommandManager = new EntitiesCommandManager(false);
        /// <summary>
        /// Counted by GetUnsyncedDataCount as unsynced work, alongside elements whose syncing is
        /// not complete.
        /// </summary>
        private readonly List<CommandEventArgs> _cachedFailedCommands = new List<CommandEventArgs>();
        private TransformRotationCommand _temporaryCommandRotateTransform;
        /// <summary>
        /// Created at the end of LoadWorld. GetStudioLiveStreamer throws while this is null, and
        /// Dispose shuts the service down before clearing it.
        /// </summary>
        private StudioFrameStreamer _liveStreamer;
        protected readonly ILogger _logger;

        /// <summary>
        /// These expose the command manager's own stacks, not copies. GoToUndoCommand and
        /// GoToRedoCommand walk these same instances while calling Undo or Redo.
        /// </summary>
        public Stack<ICommand> UndoStack => _entitiesCommandManager.undoStack;
        public Stack<ICommand> RedoStack => _entitiesCommandManager.redoStack;

        /// <summary>
        /// Sets only the command manager. _logger, sceneAPI, the controllers, ClipFolders and the
        /// folder category map stay unset, so any member that uses them needs the other
        /// constructor.
        /// </summary>
        public StudioScene(EntitiesCommandManager entitiesCommandManager) => _entitiesCommandManager = entitiesCommandManager;

        /// <summary>
        /// Prepares the controllers and statistics and registers the clip folder list. The world
        /// stays unloaded, and no scene API or command manager handlers are attached until
        /// LoadWorld runs.
        /// </summary>
        public StudioScene(ILogger logger, SceneAPI sceneAPI)
        {
            // ForContext tags every log entry from this instance with the StudioScene source
            // context.
            _logger = logger.ForContext<StudioScene>();
            this.sceneAPI = sceneAPI;
            
            this.worldAnimatorController = new WorldAnimatorController();
            liveStatistics = new LiveDataStatisticsManager(logger);

            postProcessController = new PostProcessAnimatorController("Studio Scene Post Process");
            ClipFolders = new EventList<StudioFolder>();
            InitializeSupportedFolderCategories();
        }

        /// <summary>
        /// Detaches handlers and releases what LoadWorld created: the poller, then the live
        /// streamer, then the world. Each block checks for null, and removing a handler that was
        /// never added does nothing, so Dispose also runs after a constructor-only lifetime. The
        /// command manager's stacks are left as they are.
        /// </summary>
        public void Dispose()
        {
            worldAnimatorController.Dispose();
            postProcessController.Dispose();
            if (LiveActionStatePoller != null)
            {
                LiveActionStatePoller.OnLiveActionLiveChanged -= LiveActionStatePoller_OnLiveActionLiveChanged;
                LiveActionStatePoller.Dispose();
                LiveActionStatePoller = null;
            }

            if (_liveStreamer != null)
            {
                _liveStreamer.ShutdownLiveStreamingService();
                _liveStreamer = null;
            }

            if (world != null)
            {
                world.onSetActiveClip -= World_onSetActiveClip;
                world.onClearActiveClip -= World_onClearActiveClip;
                world.Dispose();
                world = null;
            }

            onTrackerCommand -= World_SetNewtonTrackerAttachment;

            sceneAPI.onSceneAssetAdded -= SceneAPI_onSceneAssetAdded;
            sceneAPI.onSceneAssetDeleted -= SceneAPI_onSceneAssetDeleted;
            sceneAPI.onSceneAssetGroupDeleted -= SceneAPI_onSceneAssetGroupDeleted;
            sceneAPI.onSyncRequested -= SceneAPI_onSyncRequested;
            _entitiesCommandManager.onCommandApplied -= EntitiesCommandManager_onCommandApplied;
            _entitiesCommandManager.onUndoRedoStackUpdated -= _entitiesCommandManager_onUndoRedoStackUpdated;
            // Only the mirrored display list is cleared; UndoStack and RedoStack keep their
            // commands.
            SceneCommands.Clear();
        }

        /// <summary>
        /// Loads the scene in a fixed order: map assets, build folders, apply stored changes,
        /// resolve dependencies, migrate old data, attach handlers, raise the migration changes,
        /// create missing live clips, then start the streamer. The migration changes are raised
        /// only after onCommandApplied is hooked, so they are uploaded like user edits. A
        /// NotSupportedException from the migration loops stops loading after world has already
        /// been replaced.
        /// </summary>
        public async Task LoadWorld(IProgress<float> progress)
        {
            // The old poller was built on the previous world's live actions. It is detached and
            // disposed before the new world is loaded, so it cannot report on the wrong world.
            if (LiveActionStatePoller != null)
            {
                LiveActionStatePoller.OnLiveActionLiveChanged -= LiveActionStatePoller_OnLiveActionLiveChanged;
                LiveActionStatePoller.Dispose();
                LiveActionStatePoller = null;
            }

            var sceneData = await sceneAPI.LoadWorld(progress);
            // The old world's clip events are unhooked before world is reassigned. Otherwise the
            // previous world could still drive post-processing and residual volume changes on this
            // scene.
            if (world != null)
            {
                world.onSetActiveClip -= World_onSetActiveClip;
                world.onClearActiveClip -= World_onClearActiveClip;
            }
            world = sceneData.world;
            // Every asset is mapped, and AddAssetToAssetMap logs and skips entries whose scene
            // element is null. Folder assets arrive with a null element, so this is also where
            // live, non-deleted folders become StudioFolder objects.
            foreach (var kvp in sceneData.assetToSceneElement)
            {
                AddAssetToAssetMap(kvp.Key, kvp.Value);
                // Initialize folders on loading
                if(kvp.Value == null && !kvp.Key.is_deleted && kvp.Key.AssetType == RmpAssetType.Folder) InitializeSceneFolder(kvp.Key);
            }
            // Must follow the loop above: membership is resolved by looking up each element's
            // folder_id among the folders that loop has just created.
            ResolveFolderStructure();

            // Add AssetGroup
            foreach (var kvp in sceneData.clipGroupAssetIdToRmpAssetGroup)
            {
                AddAssetGroupToDictionary(kvp.Key.asset_id, kvp.Value);
            }
            
            var entityStopwatch = new EntityStopwatch("Applying modifications", true);
            // Load missed old SerializedPropertyChanges
            var sceneAssetModifications = await sceneAPI.LoadAllApplicablePropertyChanges(-1);
            // Each stored change is applied separately. A false result or an exception is logged
            // with the change id and skipped, so one bad change does not stop the rest from being
            // applied.
            if (sceneAssetModifications != null && sceneAssetModifications.assetChanges.Count > 0)
            {
                for (int i = 0; i < sceneAssetModifications.assetChanges.Count; i++)
                {
                    try
                    {
                        SerializedPropertyChange serializedPropertyChange = sceneAssetModifications.assetChanges[i].propertyChange;
                        bool applyChangesSucceed = world.ApplyChange(serializedPropertyChange);
                        if (!applyChangesSucceed)
                        {
                            _logger.Error("Failed to apply changes for {AssetId}", sceneAssetModifications.assetChanges[i].id);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Failed to apply changes for {AssetId}", sceneAssetModifications.assetChanges[i].id);
                    }
                }
            }
            
            // Resolve SceneElement dependencies
            world.ResolveWorldDependencies();
            
            // Stop to end resolveDependencies apply modifications time
            entityStopwatch.Stop();

            // Starts with constraint-initialization changes from GetMigrateCommands; the loops
            // below add version and sensor migrations. Each entry holds a property path, its
            // arguments and a null command.
            List<(string, object[], ICommand)> migrateCommands = GetMigrateCommands();
            
            // Each layer of each recorded clip must be a TimeActionInstanceLayer. Any other layer
            // type throws. Clip groups contribute every clip that GetClips returns.
            foreach(var clipPlayer in world.animation.sceneAnimationClips){
                var clips = clipPlayer.GetClips();
                foreach (var clip in clips){
                    foreach (var layer in clip.GetLayers()){
                        var recordLayer = layer as TimeActionInstanceLayer;
                        if (recordLayer != null)
                        {
                            // A version 0 action is migrated locally and set to version 1. Two
                            // changes are then queued: one replaying the migration method under
                            // the action's TotalPath, and one named change_ver_number with
                            // argument 1. Together they let the backend copy reach the same state.
                            if (recordLayer.action.version == 0)
                            {
                                recordLayer.action.MigrateFromVersion0ToVersion1();
                                recordLayer.action.version = 1;
                                migrateCommands.Add((SerializedPropertyChange.BuildPath(new string[]{recordLayer.action.TotalPath, BaseAction.MIGRATE_FROM_VERSION_0_TO_VERSION_1}), new object[0], null));
                                migrateCommands.Add((SerializedPropertyChange.BuildPath(new string[]{recordLayer.action.TotalPath, "change_ver_number"}), new object[]{1}, null));
                            }
                        }
                        else
                            throw new NotSupportedException("AnimX migration only supports TimeActionInstanceLayers in recorded clips");
                    }            
                }
            }

            foreach (var liveClipPlayer in world.animation.sceneLiveActorClips){
#pragma warning disable CS0612
                liveClipPlayer.BackwardsCompatibility_IfEndOfTimelineSet(world, out AnimationClip _); 
#pragma warning restore CS0612
            }
            
            // Live actions follow the same version 0 to 1 migration as recorded layers. A live
            // action that is not a TimeAction throws NotSupportedException.
            foreach (var liveAction in world.animation.sceneLiveActions) {
                if (liveAction is TimeAction timeAction) {
                    if (timeAction.version == 0)
                    {
                        timeAction.MigrateFromVersion0ToVersion1();
                        timeAction.version = 1;
                        migrateCommands.Add((SerializedPropertyChange.BuildPath(new string[]{timeAction.TotalPath, BaseAction.MIGRATE_FROM_VERSION_0_TO_VERSION_1}), new object[0], null));
                        migrateCommands.Add((SerializedPropertyChange.BuildPath(new string[]{timeAction.TotalPath, "change_ver_number"}), new object[]{1}, null));
                    }
                }
                else
                    throw new NotSupportedException("AnimX migration only supports live actions as TimeActions");
            }
            
            foreach (var entity in world.Entities)
            {
                // A Smartgloves component with no arm sensor in the world gets one. The method
                // call is queued by name under the component's TotalPath, so the backend replays
                // the same step.
                if(entity.TryGetComponent<SmartglovesComponent>(out var component) && !component.TryGetArmSensorInWorld(out var _))
                {
                    component.BackwardsCompatibility_CreateArmInWorldSensor();
                    migrateCommands.Add((SerializedPropertyChange.BuildPath(new string[]{component.TotalPath, nameof(SmartglovesComponent.BackwardsCompatibility_CreateArmInWorldSensor)}), new object[0], null));
                }            
            }

            // Bound only after the migrations above, so the controller is given the world in its
            // migrated form.
            worldAnimatorController.SetWorld(world);

            // A new poller is built over the new world's live actions. Its live-state changes
            // drive ghost visibility through LiveActionStatePoller_OnLiveActionLiveChanged.
            LiveActionStatePoller = 
                new LiveActionStatePoller(
                    _logger,
                    world,
                    world.animation.sceneLiveActions);
            LiveActionStatePoller.OnLiveActionLiveChanged += LiveActionStatePoller_OnLiveActionLiveChanged;
            
            try
            {
                // A failure to start the live input check is logged and loading continues. The
                // rest of LoadWorld does not depend on it.
                world.StartLiveInputCheck();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error while trying to start liveinput check after loading world");
            }
            
            // Each handler is removed before it is added, here and below. Calling LoadWorld again
            // on the same scene therefore never subscribes a handler twice.
            _entitiesCommandManager.onCommandApplied -= EntitiesCommandManager_onCommandApplied;
            _entitiesCommandManager.onUndoRedoStackUpdated -= _entitiesCommandManager_onUndoRedoStackUpdated;
            _entitiesCommandManager.onCommandApplied += EntitiesCommandManager_onCommandApplied;
            _entitiesCommandManager.onUndoRedoStackUpdated += _entitiesCommandManager_onUndoRedoStackUpdated;
            
            // When we enter the scene, we want the stack to be empty
            _entitiesCommandManager.Do(new OpenSceneCommand(sceneAPI.SceneId.Value));

            // On load the residual volume is keyed by the scene id. World_onSetActiveClip switches
            // it to the clip's guid, and World_onClearActiveClip switches it back to the scene id.
            SetCoilProResidualVolume(sceneAPI.SceneId.Value);
            world.onSetActiveClip += World_onSetActiveClip;
            world.onClearActiveClip += World_onClearActiveClip;
            onTrackerCommand -= World_SetNewtonTrackerAttachment;
            onTrackerCommand += World_SetNewtonTrackerAttachment;

            sceneAPI.onSceneAssetAdded -= SceneAPI_onSceneAssetAdded;
            sceneAPI.onSceneAssetDeleted -= SceneAPI_onSceneAssetDeleted;
            sceneAPI.onSceneAssetGroupDeleted -= SceneAPI_onSceneAssetGroupDeleted;
            sceneAPI.onSyncRequested -= SceneAPI_onSyncRequested;
            sceneAPI.onSceneAssetAdded += SceneAPI_onSceneAssetAdded;
            sceneAPI.onSceneAssetDeleted += SceneAPI_onSceneAssetDeleted;
            sceneAPI.onSceneAssetGroupDeleted += SceneAPI_onSceneAssetGroupDeleted;
            sceneAPI.onSyncRequested += SceneAPI_onSyncRequested;
            
            // Apply changes that can be added to the EntitiesCommandManager after it has been created here.
            for (int i = 0; i < migrateCommands.Count; i++)
            {
                (string, object[], ICommand) tuple = migrateCommands[i];
                // Each queued tuple is raised as a property change through the command manager.
                // The null third item means no command object is attached to the change.
                _entitiesCommandManager.RaiseSerializedPropertyChange(tuple.Item1, tuple.Item2, tuple.Item3);
            }

            // Runs after the scene API and command handlers are attached, so the new live clips
            // are created and mapped the same way as any other Take.
            await CreateMissingLiveActorClips();
            
            // Created last, so GetStudioLiveStreamer only succeeds once the world and every
            // migration are in place.
            _liveStreamer = new StudioFrameStreamer(world, _logger);
            
            // Progress is reported as complete only here; progress before this point comes from
            // sceneAPI.LoadWorld.
            progress?.Report(1f);
        }

        /// <summary>
        /// Gives every actor entity a live actor clip if it lacks one. Actors are entities with a
        /// NewtonComponent that is not an unpaired live input ghost. Clips are created one after
        /// another, each named "Live Clip (" plus the entity name plus ")", and uploaded as a Take.
        /// </summary>
        private async Task CreateMissingLiveActorClips()
        {
            foreach (var entity in world.Entities)
            {
                if(entity.TryGetComponent<NewtonComponent>(out var newton) 
                   && !newton.IsUnpairedLiveInputGhost() 
                   && !world.TryGetLiveActorClip(newton, out _))
                {
                    var liveClip = new LiveActorClip(newton)
                    {
                        name = "Live Clip (" + newton.entity.name + ")"
                    };

                    await CreateSceneElement(liveClip, RmpAssetType.Take);
                }
            }
        }

        /// <summary>
        /// Acts only when the event's sender is a World. A live action the user paired by hand is
        /// left alone. Otherwise the ghost actor for the action's device has its visibility set
        /// from the new live state, and only when that visibility differs from the current one, so
        /// no redundant visibility change is made.
        /// </summary>
        private void LiveActionStatePoller_OnLiveActionLiveChanged(object sender, LiveActionLiveChangeArgs e)
        {
            if (sender is World world)
            {
                if (world.IsLiveActionManuallyPaired(e.LiveAction))
                {
                    return;
                }
                
                // Show/hide ghost, only when it has been paired manually by the user or when it has been disconnected automatically.
                // It should not show/hide automatically when it has been unpaired manually by the user.
                if (world.TryGetGhostNewtonComponent(e.LiveAction.DeviceID, out var newtonComponent))
                {
                    var ghostState = world.GetGhostVisibilityState(e.NewState);
                    if (newtonComponent.animatableComponent.entityVisibilityState
                        != ghostState)
                    {
                        world.ChangeGhostVisibility(newtonComponent.animatableComponent, ghostState);
                    }
                }
            }
        }
        
        /// <summary>
        /// Finds smartglove and face capture live actions that have no constraints, and initializes
        /// constraints for them against their target's component. Each action's resulting changes
        /// are packed into one MultiplePropertiesPrefix tuple. GetSceneElement refuses that prefix,
        /// so the command manager has to split it before the changes reach onCommandApplied.
        /// </summary>
        private List<(string, object[], ICommand)> GetMigrateCommands()
        {
            var migrateCommands = new List<(string, object[], ICommand)>();

            foreach (var action in world.animation.sceneLiveActions)
            {
                // Checking if this action is a live smart glove action.
                if (action is SmartgloveLiveAction smartglove && smartglove.constraints.count==0)
                {
                    // GetComponent can return null when the target entity has no Smartgloves
                    // component. Such an action is skipped and gets no constraints.
                    var liveGlove = smartglove.liveTargetReference.component.entity.GetComponent<SmartglovesComponent>();

                    if (liveGlove != null)
                    {
                        var postMigrationCommands = new List<object>();
                    
                        smartglove.InitializeConstraints(smartglove.liveTargetReferenceKey, liveGlove, postMigrationCommands);
                    
                        migrateCommands.Add(("MultiplePropertiesPrefix", postMigrationCommands.ToArray(), null));
                    }
                }
                // Checking if this action is a live face capture action.
                else if (action is FaceCaptureLiveAction faceCapture && faceCapture.constraints.count==0)
                {
                    // Same rule as the smartglove branch: the action is skipped when the target
                    // entity has no FaceCaptureComponent.
                    var liveFace = faceCapture.liveTargetReference.component.entity.GetComponent<FaceCaptureComponent>();

                    if (liveFace != null)
                    {
                        var postMigrationCommands = new List<object>();
                    
                        faceCapture.InitializeConstraints(faceCapture.liveTargetReferenceKey, liveFace, postMigrationCommands);
                    
                        migrateCommands.Add(("MultiplePropertiesPrefix", postMigrationCommands.ToArray(), null));
                    }                    
                }
            }
            return migrateCommands;
        }

        /// <summary>
        /// Only CLIPS is registered. A folder of any other category would make
        /// InitializeSceneFolder's dictionary indexer throw, and an explicit non-CLIPS category
        /// passed to FindFolderById or FindFolderByName would throw as well.
        /// </summary>
        private void InitializeSupportedFolderCategories()
        {
            _folderCategoryToList.Add(FolderCategory.CLIPS,ClipFolders);
        }

        /// <summary>
        /// On entering a clip, post-processing switches to that clip, and the residual volume id
        /// becomes the clip's guid string in place of the scene id.
        /// </summary>
        private void World_onSetActiveClip(object sender, ActiveClipEventArgs args)
        {
            postProcessController.EnterClip(args.Clip);
            SetCoilProResidualVolume(args.Clip.guid.ToString());
        }
        
        /// <summary>
        /// Leaving a clip stops playback, undoes the post-process entry and returns the residual
        /// volume id to the scene id, reversing World_onSetActiveClip.
        /// </summary>
        private void World_onClearActiveClip(object sender, ActiveClipEventArgs args)
        {
            worldAnimatorController.StopPlayback();
            postProcessController.LeaveClip(args.Clip);
            SetCoilProResidualVolume(sceneAPI.SceneId.Value);
        }

        /// <summary>
        /// Accepts only a World sender, which InvokeTracker provides. The tracker input's actor,
        /// bone index, position, rotation and timeout are passed through unchanged.
        /// </summary>
        private void World_SetNewtonTrackerAttachment(object sender, CommandAPITrackerInput args)
        {
            if (!(sender is World receivedWorld)) return;
            receivedWorld.DoNewtonTrackerAttachment(args.actorGuid, args.boneAttachedIndex, args.position,
                args.rotation, args.timeout, 1f, 1f);
        }

        /// <summary>
        /// Keeps SceneCommands in step with the stacks. Entries are purged from whichever stack was
        /// cleared, and then the updated command's entry is either refreshed or created. For
        /// example, after a new edit clears the redo stack, every redoable entry is dropped before
        /// the edited command is added.
        /// </summary>
        private void _entitiesCommandManager_onUndoRedoStackUpdated(
            object sender, StackUpdatedEventArgs args)
        {
            if (args.UndoStackCleared)
            {
                // Uses the undoable flag stored on the entry, so an entry counts as cleared from
                // the undo stack by that flag, not by checking the stack itself.
                SceneCommands.RemoveAll(x=>x.IsUndoable);
            }

            if (args.RedoStackCleared)
            {
                SceneCommands.RemoveAll(x=>x.IsRedoable);
            }

            var action = GetSceneCommandAction(args);
            
            // Matches with StudioSceneCommand.Equals against the updated command, so one command
            // keeps a single entry as it moves between the undo and redo stacks.
            var sceneCommand =
                SceneCommands.Find(x =>
                    x.Equals(args.CommandUpdated));
            if (sceneCommand != null)
            {
                sceneCommand.UpdateValues(args.IsUndoable,args.IsRedoable,action);
                onSceneCommandUpdated?.Invoke(this, sceneCommand);
            }
            else
            {
                SceneCommands.Add(new StudioSceneCommand(args.CommandUpdated,args.IsUndoable,args.IsRedoable,action));
            }

            SceneCommands.OrderBy(x => x.Timestamp);
        }

        /// <summary>
        /// The undoable state is tested first, so a command reported as both undoable and redoable
        /// gets the undo jump. A command that is neither gets a null action and cannot be jumped
        /// to.
        /// </summary>
        private Action GetSceneCommandAction(StackUpdatedEventArgs args)
        {
            if (args.IsUndoable)
            {
                // The lambda captures this args instance, so the entry keeps pointing at the same
                // command even after later stack updates.
                return (() => {GoToUndoCommand(args.CommandUpdated);});
            }
            else if (args.IsRedoable)
            {
                return (() => GoToRedoCommand(args.CommandUpdated));
            }
            return null;
        }

        /// <summary>
        /// Every edit method below ends here. canUndo is passed through to the command manager
        /// unchanged.
        /// </summary>
        public void Do(ICommand command, bool canUndo = true) => _entitiesCommandManager.Do(command, canUndo);
        public void Undo() => _entitiesCommandManager.Undo();
        public void Redo() => _entitiesCommandManager.Redo();
        public bool CanUndo => _entitiesCommandManager.CanUndo;
        public bool CanRedo => _entitiesCommandManager.CanRedo;

        public void GoToUndoCommand(ICommand targetCommand)
        {
            // Delegates to StackHelper.PopStackUntilTarget with the undo stack, Undo as the step
            // and the manager's AllowUndoInitialCommand flag. GoToRedoCommand passes true for that
            // last argument.
            StackHelper.PopStackUntilTarget(UndoStack, targetCommand, Undo,_entitiesCommandManager.AllowUndoInitialCommand);
        }

        public void GoToRedoCommand(ICommand targetCommand)
        {
            StackHelper.PopStackUntilTarget(RedoStack, targetCommand, Redo,true);
        }

        /// <summary>
        /// Entity-type assets first run OnDeserialize on every entity in their hierarchy. Clip and
        /// action types need no preparation. A Folder becomes a StudioFolder and returns early, so
        /// it never reaches the world. Types not listed in the switch fall through to
        /// RPC_AddSceneElement unchanged.
        /// </summary>
        private void SceneAPI_onSceneAssetAdded(object sender, SceneAssetEventArgs sceneAssetArgs)
        {
            var sceneElement = sceneAssetArgs.sceneElement;
            switch (sceneAssetArgs.asset.AssetType)
            {
                case RmpAssetType.Actor:
                case RmpAssetType.Prop:
                case RmpAssetType.Camera:
                case RmpAssetType.Character:
                case RmpAssetType.Environment:
                case RmpAssetType.Imported_Character:
                case RmpAssetType.Light:
                    foreach (var entity in new AllEntitiesInHierarchyEnumerable(sceneElement as Entity))
                    {
                        entity.OnDeserialize();
                    }
                    break;
                case RmpAssetType.ClipGroup:
                case RmpAssetType.Filter:
                case RmpAssetType.Timeline:
                case RmpAssetType.Action:
                case RmpAssetType.Take:
                    break;
                case RmpAssetType.Folder:
                    InitializeSceneFolder(sceneAssetArgs.asset);
                    return;
            }
            RPC_AddSceneElement(sceneElement, sceneAssetArgs.asset);
        }

        /// <summary>
        /// Folders are looked up across every registered category. An unknown folder id is ignored;
        /// a known one is unmapped, emptied and taken out of ClipFolders. Every other asset type is
        /// resolved to its scene element and deleted from the world.
        /// </summary>
        private void SceneAPI_onSceneAssetDeleted(object sender, RmpAsset e)
        {
            if (e.AssetType == RmpAssetType.Folder)
            {
                var folderElement = FindFolderById(FolderId.FromString(e.asset_id.Value), FolderCategory.SCENE_WORLD);
                if (folderElement != null)
                {
                    RemoveFolderFromFolderMap(e);
                    folderElement.EmptyContents();
                    ClipFolders.Remove(folderElement);
                }
            }
            else
            {
                var sceneElement = GetSceneElement(e.asset_id);
                RPC_DeleteSceneElement(sceneElement);
            }
        }

        private void SceneAPI_onSceneAssetGroupDeleted(object sender, AssetId assetId)
        {
            DeleteAssetGroup(assetId);
        }

        private void SceneAPI_onSyncRequested(object sender, RaiseSyncEventArgs e)
        {
            // The linear asset lookup only runs when someone is subscribed to
            // onSceneElementUpdated. An asset id that maps to no element raises nothing.
            ISceneElement sceneElement = onSceneElementUpdated != null ? GetISceneElement(e.asset_id) : null;
            if (sceneElement != null)
                onSceneElementUpdated?.Invoke(this, new SceneElementUpdatedArgs(sceneElement));
        }

        /// <summary>
        /// The mapping is always refreshed, but the element joins the world only when no element
        /// with its guid is there yet. A repeated notification for an element already in the world
        /// therefore only updates its asset record.
        /// </summary>
        private void RPC_AddSceneElement(ISceneElement sceneElement, RmpAsset rmpAsset)
        {
            AddAssetToAssetMap(rmpAsset, sceneElement);
            if (world.GetSceneElementByID(sceneElement.guid) == null)
            {
                world.Add(sceneElement);
            }
        }

        /// <summary>
        /// Removes an element because the backend reported it deleted. The element is marked as
        /// syncing throughout, and the finally block marks syncing complete whether or not removal
        /// succeeded. On any exception an error notification is shown and the exception is
        /// rethrown.
        /// </summary>
        private void RPC_DeleteSceneElement(ISceneElement sceneElement)
        {
            try
            {
                sceneElement.SetIsSyncing(true);
                if (sceneElement is Entity entity)
                {
                    switch (EntityTypeHelper.GetEntityType(entity))
                    {
                        // An actor is unpaired from each paired device, and its custom retargeting
                        // is removed, while it is still in the world. Each step goes through Do,
                        // so each becomes its own command.
                        case EntityTypes.Enums.EntityType.ACTOR:
                            var newton = entity.GetComponent<NewtonComponent>();
                            if (newton.IsPairedToBodyCapture(false)) UnpairNewtonFromBodyCapture(newton);
                            if (newton.IsPairedToSmartgloveLeft(false)) UnpairNewtonFromLeftSmartglove(newton);
                            if (newton.IsPairedToSmartgloveRight(false)) UnpairNewtonFromRightSmartglove(newton);
                            if (newton.IsPairedToFaceCapture(false)) UnpairNewtonFromFaceCapture(newton);
                            if (RetargetingHelper.IsRetargetedToCharacter(entity, out Entity _)) RemoveCustomCharacterRetargeting(newton);
                            break;
                        // For a character, the retargeting lookup returns the actor it is bound
                        // to, and that actor's Newton component is passed to
                        // RemoveCustomCharacterRetargeting.
                        case EntityTypes.Enums.EntityType.CHARACTER:
                            if (RetargetingHelper.IsRetargetedToActor(entity, out Entity actorEntity))
                                RemoveCustomCharacterRetargeting(actorEntity.GetComponent<NewtonComponent>());
                            break;
                    }
                }

                world.RemoveAndResolveDependencies(sceneElement);
                RemoveAssetFromAssetMap(sceneElement);

                // Deleting a live actor clip, or an AnimationClip with a clip group reference,
                // shows no success message; every other element does.
                if (!(sceneElement is LiveActorClip) && !(sceneElement is AnimationClip clip && clip.clipGroupReference != null))
                {
                    NotificationSystem.Log($"Deleted <b>{sceneElement.name}</b> successfully.", NotificationType.Success);
                }
            }
            catch
            {
                NotificationSystem.Log($"One or more issues when trying to delete <b>{sceneElement.name}</b>.", NotificationType.Error);
                throw;
            }
            finally
            {
                sceneElement.SetSyncingComplete();
            }
        }

        /// <summary>
        /// Only drops the local group entry. A missing id is logged as an error by
        /// RemoveAssetGroupFromDictionary and nothing else happens.
        /// </summary>
        private void DeleteAssetGroup(AssetId assetId)
        {
            RemoveAssetGroupFromDictionary(assetId);
        }

        /// <summary>
        /// The command receives the element's current asset record. GetRmpAsset logs an error and
        /// passes null when the entity is not mapped.
        /// </summary>
        public void RenameEntity(Entity entity, string name)
        {
            Do(new RenameEntityStudioCommand(sceneAPI, entity, name, GetRmpAsset(entity)));
        }

        public void RenameClip(AnimationClip clip, string name)
        {
            Do(new RenameClipStudioCommand(sceneAPI, clip, name, GetRmpAsset(clip)));
        }
        
        public void RenameClipGroup(ClipGroup clipGroup, string name)
        {
            Do(new RenameClipGroupStudioCommand(sceneAPI, clipGroup, name, GetRmpAsset(clipGroup)));
        }

        /// <summary>
        /// The boolean selects the space: false means world space, true means local space. The Move
        /// and Rotate pairs differ only in that flag.
        /// </summary>
        public void MoveTransformInWorldSpace(Entity entity, Vector3 newPosition)
        {
            Do(new TransformPositionCommand(entity.transform, newPosition, false));
        }

        public void MoveTransformInLocalSpace(Entity entity, Vector3 newPosition)
        {
            Do(new TransformPositionCommand(entity.transform, newPosition, true));
        }

        public void RotateTransformInWorldSpace(Entity entity, Quaternion newRotation)
        {
            Do(new TransformRotationCommand(entity.transform, newRotation, false));
        }

        public void RotateTransformInLocalSpace(Entity entity, Quaternion newRotation)
        {
            Do(new TransformRotationCommand(entity.transform, newRotation, true));
        }

        /// <summary>
        /// Scale has only a local-space form, and ResetTransformScale below uses its own reset
        /// command in place of a specific value.
        /// </summary>
        public void ScaleTransformInLocalSpace(Entity entity, Vector3 newScale)
        {
            Do(new TransformScaleCommand(entity.transform, newScale));
        }

        public void ResetTransformScale(Entity entity)
        {
            Do(new TransformScaleResetCommand(entity.transform));
        }

        /// <summary>
        /// The key is identified by its index in the curve, and time and value are its new
        /// position. RemoveKey uses the same index convention.
        /// </summary>
        public void ActiveMoveKey(BaseAction parentAction, FloatCurve curve, int index, TimeLong time, float value)
        {
            Do(new MoveAnimationKeyCommand(parentAction, curve, index, time, value));
        }

        public void AddKey(BaseAction parentAction, FloatCurve curve, TimeLong time, float value)
        {
            Do(new AddAnimationKeyCommand(parentAction, curve, time, value));
        }

        public void RemoveKey(BaseAction parentAction, FloatCurve curve, int index)
        {
            Do(new RemoveAnimationKeyCommand(parentAction, curve, index));
        }
        public void EditBoolCurve(BaseAction action, FloatCurve timeCurve, List<EditCurveOperation> operations)
        {
            Do(new EditBoolCurveCommand(action, timeCurve, operations));
        }

        public void AddComponent(Entity entity, Type type)
        {
            Do(new AddComponentCommand(entity, type));
        }

        public void RemoveComponent(EntityComponent component)
        {
            Do(new RemoveComponentCommand(component));

        }

        /// <summary>
        /// Every exposed-detail edit is its own command, so property sets and event-list adds,
        /// moves and removes each undo separately.
        /// </summary>
        public void SetExposedProperty(ExposedLeaf container, object value)
        {
            Do(new SetExposedPropertyCommand(container, value));
        }

        public void AddToExposedEventListContainer(ExposedEventListContainer container, object value)
        {
            Do(new AddToExposedEventListContainerCommand(container, value));
        }

        public void MoveInExposedEventListContainer(ExposedEventListContainer container, int fromValue, int toValue)
        {
            Do(new MoveInExposedEventListContainerCommand(container, fromValue, toValue));
        }

        public void RemoveFromExposedEventListContainer(ExposedEventListContainer container, int value)
        {
            Do(new RemoveFromExposedEventListContainerCommand(container, value));
        }

        /// <summary>
        /// The command is built from the method container by ExposedMethodManager. When that yields
        /// null, nothing is done and no undo step is recorded.
        /// </summary>
        public void ExecuteExposedMethod(BaseExposedMethodContainer method)
        {
            ICommand command = ExposedMethodManager.CreateMethodCommand(method);
            if(command != null)
                Do(command);
        }
        
        /// <summary>
        /// AddConstraintCommand is given null for its first and last arguments on this path.
        /// </summary>
        public void AddConstraint(BaseLayer layer,Type type, EntityComponent component)
        {
            Do(new AddConstraintCommand(null, layer, type, component, null));
        }

        public void CreateConstraint(BaseAction action, Type type)
        {
            Do(new CreateConstraintCommand(action, type));
        }

        public void CreateLayer(AnimationClip take,Type type, string name, AnimatableComponent mainTarget) => 
            Do(new CreateLayerCommand(take, type, name, mainTarget));

        public void CreateRelationShipForCurrentValue(EntityComponent component, string localPath)
        {
            Do(new CreateRelationshipForCurrentValueCommand(component, localPath));
        }

        public void MoveLayer (AnimationClip take, BaseLayer layer,int toIndex)
        {
            Do(new MoveLayerCommand(take, layer, toIndex));
        }

        public void RemoveConstraint(BaseConstraint baseConstraint, BaseAction baseAction)
        {
            Do(new RemoveConstraintCommand(baseConstraint,baseAction));
        }

        public void RemoveLayer(AnimationClip take, BaseLayer layer)
        {
            Do(new RemoveLayerCommand(take, layer));
        }

        public void SetConstraintComponentReference(BaseLayer layer, BaseConstraint constraint,
            IConstraintComponentReference componentReference, EntityComponent entityComponent)
        {
            Do(new SetConstraintComponentReferenceCommand(layer, constraint, componentReference, entityComponent));
        }
        
        public void SetConstraintComponentReference(BaseLayer layer, BaseConstraint constraint,
            IConstraintComponentReference componentReference, Entity entity)
        {
            Do(new SetConstraintComponentReferenceCommand(layer, constraint, componentReference, entity));
        }

        public void AddConstraintToSelectedEntity(BaseClip clip, Type type, AnimatableComponent targetAnimatable,
            EntityComponent targetComponent, AnimatableComponent sourceAnimatable, EntityComponent sourceComponent)
        {
            Do(new AddConstraintToSelectedEntityCommand(clip, type, targetAnimatable, targetComponent, sourceAnimatable,
                sourceComponent));
        }

        public void RangeChangeCommand(AnimationClip clip, BaseLayer layer, TimeRangeLong newRange)
        {
            Do(new RangeChangeCommand(clip, layer, newRange));
        }

        public void ClipGroupRangeChangeCommand(ClipGroup clipGroup, TimeRangeLong newRange)
        {
            Do(new ClipGroupRangeChangeCommand(clipGroup, newRange));
        }

        /// <summary>
        /// For a ClipGroup, one command is issued for each contained clip, so the range change on a
        /// group of three clips becomes three separate undo steps. Any other player is cast to
        /// AnimationClip, which yields null for a type that is not an AnimationClip.
        /// </summary>
        public void PlayRangeChangeCommand(IClipPlayer clip, TimeRangeLong newRange)
        {
            if(clip is ClipGroup)
            {
                foreach (var item in clip.GetClips())
                {
                    Do(new PlayRangeChangeCommand(world, item, newRange));
                }
            }
            else
            {
                Do(new PlayRangeChangeCommand(world, clip as AnimationClip, newRange));
            }
        }

        public void TimeTransformChangeCommand(AnimationClip clip, BaseTimeActionLayer layer, BaseTimeTransform newTimeTransform)
        {
            Do(new TimeTransformChangeCommand(world, clip, layer, newTimeTransform));
        }

        public void TrimLayerCommand(AnimationClip clip, BaseTimeActionLayer layer, TimeRangeLong newTrimmedRange)
        {
            Do(new TrimLayerCommand(world, clip, layer, newTrimmedRange));
        }    
        
        public void StretchLayerCommand(AnimationClip clip, BaseTimeActionLayer layer, TimeRangeLong newRange)
        {
            Do(new TimeStretchLayerCommand(world, clip, layer, newRange));
        }

        /// <summary>
        /// At least one clip in the player must have a valid main target. For example, a group
        /// where one of three clips has a valid actor is accepted. When none do, an error
        /// notification is shown and no command is issued.
        /// </summary>
        public void SetActiveClip(IClipPlayer clipPlayer)
        {
            if (!clipPlayer.GetClips().Exists(clip => clip.HasValidMainTarget()))
            {
                NotificationSystem.Log($"Clip <b>{clipPlayer.name}</b> is missing a valid target Actor.",
                    NotificationType.Error);
                return;
            }
            Do(new SetActiveClipCommand(clipPlayer, world));
        }

        /// <summary>
        /// Throws when no clip is active, so there must be an active clip before the deselect
        /// command is issued.
        /// </summary>
        public void DeselectActiveClip()
        {
            if (!world.TryGetActiveClip(out _))
                throw new InvalidOperationException("No active clip to deselect");
            Do(new DeselectActiveClipCommand(world));
        }

        public void SetClipMainTarget(AnimationClip clip, AnimatableComponent newMainTarget)
        {
            Do(new SetClipMainTargetCommand(clip, newMainTarget));
        }

        public void ChangeEntityVisibilityState(AnimatableComponent animatableComponent,
            EntityVisibilityState entityVisibilityState)
        {
            Do(new ChangeEntityVisibilityCommand(animatableComponent, entityVisibilityState));
        }
        
        public void ChangeHumanoidMeshVisibilityState(AnimatableComponent animatableComponent, MeshVisibilityState visibilityState)
        {
            Do(new ChangeHumanoidMeshVisibilityCommand(animatableComponent, visibilityState));
        }

        /// <summary>
        /// Appends a mesh-visibility recalculation command to the caller's own list, then runs the
        /// whole list as one bundled command, which is a single undo step. An empty list returns at
        /// once, without the visibility command.
        /// </summary>
        public void NewtonPairingBundledCommands(List<ICommand> commands, NewtonComponent newtonComponent)
        {
            // Early out if nothing has to happen
            if(commands.Count == 0)
                return;
            
            commands.Add(new ChangeToCalculatedMeshVisibilityState(newtonComponent));
            Do(new BundledListCommand(commands));
        }

        /// <summary>
        /// Pairs a smartsuit Pro or body mocap liveinput to a newton
        /// </summary>
        /// <exception cref="ArgumentNullException">liveInputComponent is null</exception>
        /// <exception cref="NotSupportedException">liveInputComponent is not a supported live body input</exception>
        public void PairNewtonWithInputDevice(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent)
        {
            // A null input throws before the type switch runs. Only SmartsuitProComponent and
            // SkeletalLiveInputComponent are accepted as body inputs; any other live input throws
            // NotSupportedException.
            if(liveInputComponent == null) throw new ArgumentNullException(nameof(liveInputComponent));

            switch (liveInputComponent)
            {
                case SmartsuitProComponent or SkeletalLiveInputComponent:
                    Do(new PairNewtonWithBodyCaptureCommand(world, newtonComponent, liveInputComponent));
                    break;
                default:
                    throw new NotSupportedException($"Provided input is not supported as a live body input: {liveInputComponent}");
            }
        }
        /// <summary>
        /// Pairs a smartsuit Pro smartglove to a newton
        /// </summary>
        /// <exception cref="ArgumentException">newtonComponent and SmartglovesComponent is not paired and no components can pair with the provided objects</exception>
        public void PairNewtonWithInputDevice(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent)
        {
            // Unlike the body capture overload, this passes the components straight to the command
            // with no checks of its own.
            Do(new PairNewtonWithSmartglovesCommand(world, newtonComponent, smartglovesComponent));
        }

        /// <summary>
        /// Pairs a facecapture to a newton
        /// </summary>
        /// <exception cref="ArgumentException">newtonComponent and the FaceCaptureComponent is not paired and no components can pair with the provided objects</exception>
        public void PairNewtonWithInputDevice(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent)
        {
            // Like the glove overload, the face capture pairing is given to the command without
            // checks in this method.
            Do(new PairNewtonWithFaceCaptureCommand(world, newtonComponent, faceCaptureComponent));
        }
        
        public void UnpairNewtonFromBodyCapture(NewtonComponent newtonComponent)
        {
            Do(new UnpairNewtonFromBodyCaptureCommand(world, newtonComponent));
        }
        
        public void UnpairNewtonFromLeftSmartglove(NewtonComponent newtonComponent)
        {
            Do(new UnpairNewtonFromSmartglovesLeftCommand(world, newtonComponent));
        }

        public void UnpairNewtonFromRightSmartglove(NewtonComponent newtonComponent)
        {
            Do(new UnpairNewtonFromSmartglovesRightCommand(world, newtonComponent));
        }

        public void UnpairNewtonFromFaceCapture(NewtonComponent newtonComponent)
        {
            Do(new UnpairNewtonFromFaceCaptureCommand(world, newtonComponent));
        }

        /// <summary>
        /// Resets the actor through a dedicated command, whereas ResetPositionToWorldOrigin below
        /// goes through a transform handle.
        /// </summary>
        public void ResetActorPositionToLocalOrigin(NewtonComponent newton)
        {
            Do(new ResetActorPositionToLocalOriginCommand(newton));
        }

        public void ResetPositionToWorldOrigin(Entity entity)
        {
            // The position comes from a transform handle, not from a command built here. A refused
            // handle request throws with the factory's reason. Otherwise the handle is moved to
            // Vector3.Zero and committed, and the commit is the step that records the change.
            if (!TransformHandleFactory.TryRequestPositionHandle(entity, this, 
                    out var handle, out var reason))
                throw new InvalidOperationException(reason);
            
            handle.UpdateContinuous(Vector3.Zero);
            handle.Commit();
        }

        public void SetActorProfileData(Entity actorEntity, ActorProfileData newData)
        {
            Do(new SetActorProfileDataAndNameCommand(actorEntity, newData));
        }

        public void SetActiveConstraint(IActorClip clip, bool active, Type type)
        {
            Do(new SetActiveConstraintCommand(clip, type, active));
        }
        
        /// <summary>
        /// This and SetActiveToeBend are shortcuts that fix the constraint type for
        /// SetActiveConstraintCommand.
        /// </summary>
        public void SetActiveTreadmill(IActorClip clip, bool active)
        {
            Do(new SetActiveConstraintCommand(clip, typeof(TreadmillConstraint), active));
        }

        public void SetActiveToeBend(IActorClip clip, bool active)
        {
            Do(new SetActiveConstraintCommand(clip, typeof(ToeBendConstraint), active));
        }

        /// <summary>
        /// Instantiates an FloatChangeHandle, but does not use it yet. When requesting this Handle, you will
        /// also have to provide a clip that this handle will be using to perform the step height change. As of now
        /// this handle only supports the height change for snap spacing.
        /// </summary>
        /// <param name="clip"></param>
        /// <returns></returns>
        public IFloatChangeHandle RequestHandleForStepHeightChange(IActorClip clip)
        {
            // Returns a new handle on every call. Nothing changes in the scene until the caller
            // uses that handle.
            return new SnapSpacingStepHeightChangeHandle(this, clip);
        }

        public void SetActiveSnapSpacing(IActorClip clip, bool active)
        {
            Do(new SetActiveSnapSpacingCommand(clip, active));
        }

        public void SetKneePopFilterState(IActorClip clip, bool state)
        {
            Do(new SetKneePopFilterStateCommand(clip, state));
        }

        public void RevertLocomotionFootLocks(BaseLayer baseLayer)
        {
            Do(new LocomotionFootlocksRevertCommand(baseLayer));
        }
        
        public void CharacterizeEntity(Entity entity)
        {
            Do(new CharacterizeCommand(entity));
        }

        /// <summary>
        /// Retargets a 3D character Entity onto a Newton Actor
        /// </summary>
        /// <exception cref="ArgumentNullException">actor or character is null</exception>
        public void AddCustomCharacterRetargeting(NewtonComponent actor, AnimatableComponent character)
        {
            // Both arguments are checked before any lookup. When the actor is already retargeted
            // to this character, the method returns without issuing a command, so repeating the
            // same pairing adds no undo step.
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            if (character == null) throw new ArgumentNullException(nameof(character));


            var retargetComponent = actor.entity.GetComponent<RetargetedSkinSourceComponent>();

            if(retargetComponent != null && retargetComponent.target.component == character)
            {
                return;
            }

            Do(new RetargetCustomCharacterToActorCommand(world, actor, character, onActorRetargetUpdated));
        }

        /// <summary>
        /// Removes the current retarget from the provided Newton Actor
        /// </summary>
        /// <exception cref="ArgumentNullException">actor is null</exception>
        /// <exception cref="ArgumentException">actor is currently not retargeted to a character</exception>
        public void RemoveCustomCharacterRetargeting(NewtonComponent actor)
        {
            // The component lookup only checks that a retarget exists. A missing retarget throws
            // ArgumentException before any command is created.
            if (actor == null) throw new ArgumentNullException(nameof(actor));

            var actorRetargeting = actor.entity.GetComponent<RetargetedSkinSourceComponent>() ??
                                   throw new ArgumentException("Actor is not retargeted to any custom character");

            Do(new RemoveRetargetCustomCharacterFromActorCommand(actor, onActorRetargetUpdated));
        }

        public void ResetCustomCharacterToOrigin(RetargetedSkinConfigurationsComponent character) =>
            Do(new ResetCustomCharacterToOriginCommand(character));

        public void ChangeRetargetingPositionOffset(RetargetedSkinConfigurationsComponent character, Vector3 offset) =>
            Do(new ChangeRetargetedSkinPositionOffsetCommand(character, offset));

        /// <summary>
        /// Sets the state of a given toggle of retargeting configuration
        /// </summary>
        /// <exception cref="NotImplementedException">The given RetargetingConfigurationToggles has no logic implemented to support it</exception>
        public void ChangeRetargetingConfigurationToggleState(RetargetedSkinConfigurationsComponent character,
            StudioRetargetingHelper.RetargetingConfigurationToggles toggle, bool state)
        {

            // Copies the character's current configuration and changes exactly one flag. The full
            // new configuration is then submitted as one command. An unsupported toggle throws
            // before any command is issued.
            var newConfig = new RetargetedSkinConfigurationsComponent.RetargetingConfigurations(character.configurations);

            switch (toggle)
            {
                case StudioRetargetingHelper.RetargetingConfigurationToggles.MIRROR_MESH:
                    newConfig.Mirror = state;
                    break;
                case StudioRetargetingHelper.RetargetingConfigurationToggles.ROLL_EXTRACTION:
                    newConfig.UseRollExtraction = state;
                    break;
                case StudioRetargetingHelper.RetargetingConfigurationToggles.AIM_FOR_THUMB:
                    newConfig.UseAimForThumb = state;
                    break;
                case StudioRetargetingHelper.RetargetingConfigurationToggles.SHOULDER_ADJUSTMENTS:
                    newConfig.ApplyShoulderAdjustments = state;
                    break;
                case StudioRetargetingHelper.RetargetingConfigurationToggles.NECK_ADJUSTMENTS:
                    newConfig.ApplyNeckAdjustments = state;
                    break;
                case StudioRetargetingHelper.RetargetingConfigurationToggles.ARM_ADJUSTMENTS:
                    newConfig.ApplyArmAdjustments = state;
                    break;
                default:
                    throw new NotImplementedException(toggle.ToString());
            }
            
            Do(new ChangeRetargetedSkinConfigurationsCommand(character, newConfig));
        }
        
        public IFloatChangeHandle RequestHandleForRetargetingConfigurationFloatValue(RetargetedSkinConfigurationsComponent character, StudioRetargetingHelper.RetargetingConfigurationFloats type)
        {
            return new RetargetingFloatConfigurationChangeHandle(this, character, type);
        }

        /// <summary>
        /// Resets all faceCorrection values of a clip to default [0,0]
        /// </summary>
        public void ResetFaceCaptureConfiguration(IActorClip clip) => Do(new ChangeFaceCaptureConfigurationCommand(clip,FaceCorrectionConfiguration.DEFAULT));

        /// <summary>
        /// Sets the faceCorrection configuration of a clip
        /// </summary>
        public void ChangeFaceCaptureConfiguration(IActorClip clip, FaceCorrectionConfiguration config) => Do(new ChangeFaceCaptureConfigurationCommand(clip,config));

        public void SetCoilUsesCustomHeight(CoilProComponent coil, bool state) =>
            Do(new SetCoilUseCustomHeightCommand(coil, state));

        public void ChangeCoilProVisibility(CoilProComponent coil, EntityVisibilityState visibilityState)
        {
            // Visibility is set on the coil entity's AnimatableComponent, not on the
            // CoilProComponent itself.
            var coilAnimatable = coil.entity.GetComponent<AnimatableComponent>();
            Do(new ChangeCoilProVisibilityCommand(coilAnimatable, visibilityState));
        }

        public void ChangeCoilCaptureSpaceVisibility(CoilProComponent coil, bool state) =>
            Do(new ChangeCoilCaptureSpaceVisibilityCommand(coil, state));

        public void PlaceCoilProToHaveActorInOrigin(CoilProComponent coil, NewtonComponent actor) =>
            Do(new PlaceCoilProToHaveActorInOriginCommand(coil, actor));

        public void ResetCoilProToOrigin(CoilProComponent coil) => Do(new ResetCoilProToOriginCommand(coil));

        public IFloatChangeHandle RequestHandleForCoilProHeightChange(CoilProComponent coilPro)
        {
            return new CoilProHeightChangeHandle(this, coilPro);
        }

        public void FlipCoilPro(CoilProComponent coil, bool flipState)
        {
            // A null coil throws before any rotation is built.
            Entity coilEntity = coil?.entity ?? throw new ArgumentNullException(nameof(coil));
            
            // The two rotations are in x, y, z, w order. The first is identity, and the second is
            // a half turn about the Z axis.
            var noFlipRotation = new Quaternion(0, 0, 0, 1);
            var flippedRotation = new Quaternion(0, 0, 1, 0);
            // With an active clip, the flip is a plain local-space rotation command. Without one,
            // the command also needs the CoilPro live action and the "*CoilPro*" argument. If that
            // live action is missing, only a warning is logged and nothing rotates.
            if (world.TryGetActiveClip(out var takePlayer))
            {
                Do(new TransformRotationCommand(coilEntity.transform,flipState ? flippedRotation : noFlipRotation,
                    true,true));
            }
            else
            {
                var liveAction = world.GetCoilProLiveAction();
                if (liveAction != null)
                {
                    Do(new TransformRotationCommand(coilEntity.transform,flipState ? flippedRotation : noFlipRotation,
                        true,true,liveAction,"*CoilPro*"));
                }
                else
                {
                    _logger.Warning("[FlipCoilPro] GetCoilProLiveAction is null");
                }
            }
        }


        public IFloatChangeHandle RequestHandleForCoilProResidualVolumeThresholdChange(CoilProComponent coilPro)
        {
            return new CoilProResidualVolumeThresholdHandle(this, coilPro);
        }

        public void ChangeCoilProResidualVolumeVisible(CoilProComponent coil, bool isVisible)
        {
            Do(new ChangeCoilProResidualVolumeVisibleCommand(coil, isVisible));
        }
        
        public void ChangeExportOptions(Action<ExportOptions> setExportOptions,ExportOptions newOptions,ExportOptions prevOptions)
        {
            Do(new ChangeExportOptionsCommand(setExportOptions,newOptions,prevOptions));
        }
        
        public event EventHandler<SceneElementFolderChangeArgs> onSceneElementFolderChangeArgs;
        /// <summary>
        /// Strips one leading slash from the path, so "/Takes/Day1" is sent as "Takes/Day1". The
        /// folder asset is created with an empty folder_id and matching creation and modification
        /// timestamps. Its asset id is returned as a FolderId. This method adds nothing to
        /// ClipFolders; StudioFolder objects come from InitializeSceneFolder.
        /// </summary>
        public async Task<FolderId> CreateFolder(string folderName, string folderPath, FolderCategory folderCategory = FolderCategory.CLIPS)
        {
            if (!string.IsNullOrEmpty(folderPath) && folderPath[0] == '/')
            {
                folderPath = folderPath.Substring(1);
            }
            long timestamp = SyncingHelper.GetUnixNow();
            var assetId = AssetId.New();
            var rmpAsset = await sceneAPI.CreateFolderAsset(folderName, folderPath, folderCategory,new RmpAsset
            {
                team_id = teamId,
                project_id = projectId,
                scene_id = sceneId,
                asset_id = assetId,
                folder_id = FolderId.EmptyFolderId,
                last_modified = timestamp,
                created_at = timestamp,
            }, true);
            return FolderId.FromString(rmpAsset.asset_id.Value);
        }

        /// <summary>
        /// folderId is set from the asset map even when the result is false. The result is true
        /// only when that id is non-empty and the folder exists locally and lists the element.
        /// </summary>
        public bool IsInFolder(ISceneElement sceneElement, out FolderId folderId)
        {
            folderId = GetFolderIdFromSceneElement(sceneElement); 
            if (StudioFolder.IsEmptyFolderId(folderId)) return false;
            return FindFolderById(folderId)?.Contains(sceneElement) ?? false;
        }

        /// <summary>
        /// Uses the dictionary indexer, so an unmapped element throws KeyNotFoundException, unlike
        /// GetFolderIdFromSceneElement, which falls back to the empty id.
        /// </summary>
        public FolderId GetFolderIdForAsset(ISceneElement sceneElement)
        {
            if (!StudioFolder.IsEmptyFolderId(_sceneElementToRmpAsset[sceneElement].folder_id))
                return _sceneElementToRmpAsset[sceneElement].folder_id;
            return FolderId.EmptyFolderId;
        }

        /// <summary>
        /// Moves several elements to one folder, or out of every folder when folder is null. It
        /// aborts if any element is unmapped. All backend updates run at once, records are
        /// rechecked index by index, and only then does local folder membership change.
        /// </summary>
        public async Task UpdateAssetsToFolder(List<ISceneElement> sceneElements,StudioFolder folder)
        {
            var assets = GetRmpAssets(sceneElements);
            if(assets == null || assets.Contains(null))
            {
                this._logger.Error("[UpdateAssetsToFolders] All or part of scene element selection provided was not found in sceneElementToRmpAsset");
                return;
            }
            
            var arrayOfFoldersCurrentAssetsBelongIn = new Dictionary<ISceneElement,StudioFolder>();
            
            // Collect asset ids for debugging purposes
            AssetId[] assetIds = new AssetId[sceneElements.Count];
            
            List<Task<RmpAsset>> taskList = new List<Task<RmpAsset>>();
            // A null target folder turns into the empty folder id, which moves the elements out of
            // every folder.
            FolderId newFolderId = folder?.folderId ?? FolderId.EmptyFolderId;
            for (int i = 0; i < sceneElements.Count; i++)
            {
                var asset = GetRmpAsset(sceneElements[i]);
                assetIds[i] = asset.asset_id;
                // Looks up the element's current folder, or null when it is in none, so it can be
                // removed from that folder after the move.
                var currentFolder = FindFolderById(asset.folder_id);
                arrayOfFoldersCurrentAssetsBelongIn.Add(sceneElements[i],currentFolder);
                taskList.Add(UpdateRmpAssetFolder(asset,newFolderId));
            }
            
            // Wait for all alone folder_id updates to complete
            await Task.WhenAll(taskList);

            // Check for discrepancies or unpredictable behaviors when all tasks have completed
            List<RmpAsset> updatedAssets = new List<RmpAsset>();
            foreach (var task in taskList)
            {
                if (!task.IsCompleted)
                {
                    _logger.Warning($"FolderID update operation for asset id: {assetIds[taskList.IndexOf(task)]} did not complete!");
                    continue;
                }
                updatedAssets.Add(task.Result);
            }
            
            // Loop once more and update dictionary with new assets. Aswell as looping in reverse ids in case
            // the rmp asset update mapping has failed
            for (int i = 0; i < updatedAssets.Count; i++)
            {
                // Each entry must line up by index with the asset it was sent with and with the
                // element's current record. The first mismatch logs an error and returns without
                // moving any element between folders.
                if (assets[i].asset_id == updatedAssets[i].asset_id
                    && assets[i].asset_id == GetRmpAsset(sceneElements[i]).asset_id)
                {
                    _sceneElementToRmpAsset[sceneElements[i]] = updatedAssets[i];
                }
                else
                {
                    this._logger.Error("[UpdateAssetsToFolders] Mapping error after folders have been updated");
                    return;
                }
            }

            // No discrepancies,
            foreach (KeyValuePair<ISceneElement,StudioFolder> keyValuePair in arrayOfFoldersCurrentAssetsBelongIn)
            {
                keyValuePair.Value?.RemoveElementFromFolder(keyValuePair.Key);
                folder?.AddElementToFolder(keyValuePair.Key);
            }
        }

        private async Task<RmpAsset> UpdateRmpAssetFolder(RmpAsset rmpAsset,FolderId folderId)
        {
            // Empty-looking folder ids are normalized to FolderId.EmptyFolderId before the call.
            // The same RmpAsset instance passed in is returned.
            await sceneAPI.UpdateRmpAssetFolderId(rmpAsset, StudioFolder.IsEmptyFolderId(folderId) ? FolderId.EmptyFolderId : folderId);
            return rmpAsset;
        }
        
        
        /// <summary>
        /// Moves one element. A null element or an unmapped one throws. Asking to move an element
        /// to the folder it is already in logs a warning and returns. Otherwise the backend is
        /// updated first, then the local folder_id, then membership, and then the change event is
        /// raised with the old and new folder.
        /// </summary>
        public async Task UpdateAssetToFolder(ISceneElement sceneElement, StudioFolder folder)
        {
            if (sceneElement == null) throw new ArgumentNullException(nameof(sceneElement));
            var elementAsset =
                GetRmpAsset(sceneElement) ??
                throw new InvalidOperationException($"Could not find {sceneElement.name} in sceneElementToRmpAsset");
            StudioFolder currentFolderAssetIsIn = null;

            var elementFolderGuid = elementAsset.folder_id;
            if (!StudioFolder.IsEmptyFolderId(elementFolderGuid))
            {
                if (elementFolderGuid == folder?.folderId)
                {
                    _logger.Warning($"You are trying to add {sceneElement.name} to the folder it already belongs");
                    return;
                }

                // If the sceneElement is no longer in any folder, make sure we don't try to accidentally remove it from that folder
                currentFolderAssetIsIn = FindFolderById(elementFolderGuid, folder?.GetFolderCategory() ?? FolderCategory.SCENE_WORLD);
            }

            await sceneAPI.UpdateRmpAssetFolderId(elementAsset, folder?.folderId ?? FolderId.EmptyFolderId);
            elementAsset.folder_id = folder?.folderId ?? FolderId.EmptyFolderId;
            currentFolderAssetIsIn?.RemoveElementFromFolder(sceneElement);
            folder?.AddElementToFolder(sceneElement);
            onSceneElementFolderChangeArgs?.Invoke(this,new SceneElementFolderChangeArgs(sceneElement, currentFolderAssetIsIn, folder,StudioSceneFolderOperation.MOVE));
        }
        
        /// <summary>
        /// The folder's asset is found by scanning for this folder value. Its contents are either
        /// moved out of the folder or deleted, depending on deleteContents. Then the folder asset
        /// is deleted and the folder is taken out of ClipFolders. A folder with no asset logs an
        /// error and nothing happens.
        /// </summary>
        public async Task DeleteFolder(StudioFolder folder, bool deleteContents)
        {
            if (!_rmpAssetToFolder.ContainsValue(folder))
            {
                _logger.Error($"Cant find rmp asset for folder {folder.name} with folderId: {folder.folderId}");
                return;
            }

            var assetToDelete = _rmpAssetToFolder.FirstOrDefault(x => x.Value == folder).Key;
            if (!deleteContents) await EmptyFolderContents(folder);
            else await DeleteFolderContents(folder);
            await sceneAPI.DeleteSceneAsset(assetToDelete);
            ClipFolders.Remove(folder);
        }

        /// <summary>
        /// Moves every element out of the folder. The copy taken at the start is needed because the
        /// move removes elements from folder.folderContents. The temporary StudioFolder only
        /// carries the empty folder id, so each element's record is cleared and the elements are
        /// added to that discarded folder. A change event is then raised per element, and the real
        /// folder is emptied.
        /// </summary>
        public async Task EmptyFolderContents(StudioFolder folder)
        {
            if (!folder.IsPopulated()) return;
            var sceneElements = folder.folderContents.ToList();
            AssetId[] assetIds = new AssetId[sceneElements.Count];
            FolderCategory category = folder.GetFolderCategory();
            for (int i = 0; i < sceneElements.Count; i++)
            {
                var sceneElement = sceneElements[i];
                // Uses the dictionary indexer, so an element in the folder that has no asset
                // record throws here.
                assetIds[i] = _sceneElementToRmpAsset[sceneElement].asset_id;
            }

            var emptyFolder = new StudioFolder(new RmpAsset
                {asset_id = AssetId.FromGuid(Guid.Empty), folder_path = folder.folderPath, folder_id = FolderId.EmptyFolderId});
            await UpdateAssetsToFolder(folder.folderContents, emptyFolder);
            foreach (var sceneElement in sceneElements)
            {
                onSceneElementFolderChangeArgs?.Invoke(this,new SceneElementFolderChangeArgs(sceneElement, folder, null,StudioSceneFolderOperation.MOVE));
            }
            folder.EmptyContents();
        }
        
        /// <summary>
        /// Single throws unless exactly one mapped folder has this folderId. The asset's name and
        /// timestamp change before the upload. On failure both are restored and the folder's name
        /// is reset, so the exception message shows the restored old name twice, for example
        /// "Failed to rename folder with name: Takes to Takes".
        /// </summary>
        public async Task RenameFolder(string newName, StudioFolder folder,IProgress<float> progress = null)
        {
            var foundFolderInAssetDictionary = _rmpAssetToFolder.Single(x => x.Value.folderId == folder.folderId);
            var asset = foundFolderInAssetDictionary.Key;
            var oldName = folder.name;
            var lastModified = asset.last_modified;
            try
            {
                asset.name = newName;
                asset.last_modified = SyncingHelper.GetUnixNow();
                await sceneAPI.UpdateRmpAsset(asset);

                folder.UpdateFolder(asset);
            }
            catch (Exception e)
            {
                asset.name = oldName;
                asset.last_modified = lastModified;
                folder.SetName(oldName);
                throw new StudioSceneException("Failed to rename folder with name: " + folder.name + " to " + newName, e);
            }
        }
        
        /// <summary>
        /// An empty id gives null. FolderCategory.SCENE_WORLD searches each category from
        /// FolderCategoryValueEnumerator that has a registered list and returns the first match.
        /// Any other category goes straight to its list by indexer, which throws when the list is
        /// not registered.
        /// </summary>
        public StudioFolder FindFolderById(FolderId folderId, FolderCategory category = FolderCategory.SCENE_WORLD)
        {
            if (StudioFolder.IsEmptyFolderId(folderId)) return null;
            if (category == FolderCategory.SCENE_WORLD)
            {
                foreach (var currentCategory in new FolderCategoryValueEnumerator())
                {
                    if (!_folderCategoryToList.TryGetValue(currentCategory, out var categorySpecificList)) continue;
                    var candidateFolder = FindFolderInListWithId(categorySpecificList, folderId);
                    if (candidateFolder != null) return candidateFolder;
                }
                return null;
            }
            return FindFolderInListWithId(_folderCategoryToList[category], folderId);
        }
        
        /// <summary>
        /// Matches on exact name and returns the first folder found, so two folders with the same
        /// name resolve to whichever comes first in category and list order.
        /// </summary>
        public StudioFolder FindFolderByName(string folderName, FolderCategory category = FolderCategory.SCENE_WORLD)
        {
            if (category == FolderCategory.SCENE_WORLD)
            {
                // SCENE_WORLD searches every other registered category. When nothing matches, it
                // returns null.
                foreach (var x in new FolderCategoryValueEnumerator().Where(x => x != FolderCategory.SCENE_WORLD))
                {
                    if (!_folderCategoryToList.TryGetValue(x, out var categorySpecificList)) continue;
                    var candidateFolder = FindFolderInListWithName(categorySpecificList, folderName);
                    if (candidateFolder != null) return candidateFolder;
                }
                return null;
            }
            return FindFolderInListWithName(_folderCategoryToList[category], folderName);
        }
        
        /// <summary>
        /// An unmapped element gets the empty folder id, which callers treat as "in no folder".
        /// </summary>
        private FolderId GetFolderIdFromSceneElement(ISceneElement sceneElement)
        {
            return _sceneElementToRmpAsset.TryGetValue(sceneElement, out var rmpAsset) ? rmpAsset.folder_id : FolderId.EmptyFolderId;
        }
        
        private StudioFolder FindFolderInListWithId(EventList<StudioFolder> target, FolderId folderId) =>
            target.FirstOrDefault(x => x.folderId == folderId);

        private StudioFolder FindFolderInListWithName(EventList<StudioFolder> target, string searchString) =>
            target.FirstOrDefault(x => x.name == searchString);


        /// <summary>
        /// Runs after all folders have been built during load. Each mapped element with a non-empty
        /// folder_id is added to its folder. An id with no matching folder is logged as a warning
        /// and skipped, leaving that element outside every folder.
        /// </summary>
        private void ResolveFolderStructure()
        {
            // Find folder elements after loading the scene and init their contents
            foreach (var keyValuePair in _sceneElementToRmpAsset)
            {
                var rmpAsset = keyValuePair.Value;
                if(StudioFolder.IsEmptyFolderId(rmpAsset.folder_id)) continue;
                var folder = FindFolderById(rmpAsset.folder_id);
                if (folder == null)
                {
                    _logger.Warning("[ResolveFolderStructure]: Failed to find folder with Id" +
                                    $"{rmpAsset.folder_id} expected by asset with id: {rmpAsset.asset_id} and name: {rmpAsset.name}, " +
                                    "failed to find folder with Id ");
                    continue;
                }
                folder.AddElementToFolder(keyValuePair.Key);
            }
        }

        /// <summary>
        /// Only CLIPS folders can have their contents deleted; any other category throws before a
        /// deletion starts. The deletions run at once, and the folder's list is cleared only when
        /// every one returned true. Otherwise the list is left as it was, even though some
        /// deletions may have gone through.
        /// </summary>
        private async Task DeleteFolderContents(StudioFolder folder)
        {
            FolderCategory category = folder.GetFolderCategory();
            List<Task<bool>> taskList = new List<Task<bool>>();
            switch (category)
            {
                case FolderCategory.CLIPS: 
                    var folderContents = folder.folderContents.ToList();
                    foreach (var folderContent in folderContents)
                    {
                        taskList.Add(DeleteSceneElement(folderContent));
                    }
                    break;
                case FolderCategory.SCENE_WORLD:
                default:
                    throw new ArgumentOutOfRangeException("[DeleteFolderContents]: Folder category is invalid");

            }
            
            await Task.WhenAll(taskList);
            bool success = true;
            foreach (var task in taskList)
            {
                // The tasks have already finished, so these awaits only read results; once success
                // is false, && skips the later awaits.
                success = success && (await task);
            }

            if (success) folder.folderContents.Clear();
        }
        /// <summary>
        /// The folder is mapped to its asset before the category check. SCENE_WORLD is a search-all
        /// marker, not a storage list, so such a folder is rejected. A category with no registered
        /// list makes the indexer throw.
        /// </summary>
        internal void InitializeSceneFolder(RmpAsset rmpAsset)
        {
            StudioFolder studioFolder = new StudioFolder(rmpAsset);
            AddFolderToFolderMap(rmpAsset, studioFolder);
            
            // Add to specific list by FolderType from StudioFolder
            if(studioFolder.GetFolderCategory() == FolderCategory.SCENE_WORLD)
                throw new ArgumentOutOfRangeException("FolderCategory", studioFolder.GetFolderCategory(),
                    "Invalid folder type provided when initializing folders");
            
            _folderCategoryToList[studioFolder.GetFolderCategory()].Add(studioFolder);
        }

        /// <summary>
        /// Loads a scene asset on notification the new scene asset has been created
        /// </summary>
        /// <param name="asset">Newly created asset</param>
        internal Task HandleSceneAssetCreateNotifications(RmpAsset asset)
        {
            // FoldersElements
            if (asset.AssetType == RmpAssetType.Folder)
            {
                // Only Folder assets are handled. Every call returns an already completed task, so
                // the work happens before the caller awaits.
                LoadFolderAsset(asset);
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Update asset on receiving an asset update
        /// Only update locally if the changes made locally are older than the time of the updated data,
        /// thereby the implementation assumes items active in this update function takes priority
        /// </summary>
        /// <param name="asset"></param>
        [Obsolete("TODO")]
        internal Task HandleAssetUpdateNotifications(RmpAsset asset)
        {
            // Deleted assets are ignored. A Folder asset first goes through LoadFolderAsset, which
            // creates it if it is new, and then reaches the Folder case below, which swaps in the
            // updated record.
            if (asset.is_deleted)
            {
                return Task.CompletedTask;
            }
            
            // Folder 
            if (asset.AssetType == RmpAssetType.Folder)
            {
                LoadFolderAsset(asset);
            }
            
            switch (asset.AssetType)
            {
                case RmpAssetType.Actor:
                case RmpAssetType.Prop:
                case RmpAssetType.Camera:
                case RmpAssetType.Character:
                case RmpAssetType.Environment:
                case RmpAssetType.Imported_Character:
                case RmpAssetType.Light:
                case RmpAssetType.ClipGroup:
                    // Entity-type and ClipGroup assets rename the mapped element to the asset's
                    // name. GetRootEntityFromRmpAsset returns null when no mapped element has this
                    // asset id.
                    var root = GetRootEntityFromRmpAsset(asset);
                    root.Rename(asset.name);
                    break;
                case RmpAssetType.Timeline:
                    break;
                case RmpAssetType.Filter:
                    break;
                case RmpAssetType.Action:
                    break;
                case RmpAssetType.Take:
                {    
                    // For a Take, folder membership is reconciled against the record held before
                    // the update, and only then is the mapped record replaced by the incoming one.
                    // HandleFolderIdInRmpAsset depends on this order.
                    var sceneElement = GetISceneElement(asset);
                    RmpAsset oldestAsset = _sceneElementToRmpAsset[sceneElement];
                    HandleFolderIdInRmpAsset(asset, sceneElement,FolderCategory.CLIPS,oldestAsset);
                    _sceneElementToRmpAsset[sceneElement] = asset;
                    
                    break;
                }
                case RmpAssetType.Folder:
                    var folder = FindFolderById(FolderId.FromString(asset.asset_id.Value));
                    if (folder != null)
                    {
                        // First throws when no mapped asset points at this folder. The old key is
                        // removed and the new asset object inserted, because the map is keyed by
                        // instance.
                        RmpAsset toBereplaced = _rmpAssetToFolder.First(pair => pair.Value.folderId == folder.folderId).Key;
                        folder.UpdateFolder(asset);
                        _rmpAssetToFolder.Remove(toBereplaced);
                        _rmpAssetToFolder[asset] = folder;
                    }
                    break;
            }
            return Task.CompletedTask; 
        }
        
        /// <summary>
        /// Applies deletion on a scene element based on its rmpAsset type
        /// </summary>
        /// <param name="asset">Asset to be deleted</param>
        /// <returns></returns>
        [Obsolete("TODO")]
        internal bool HandleAssetDeleteNotifications(RmpAsset asset)
        {
            // Returns true for every listed non-folder type, even when nothing matched and only a
            // warning was logged. A Folder is unmapped, emptied and removed but then returns
            // false, as do types missing from the switch.
            switch (asset.AssetType)
            {
                case RmpAssetType.Actor:
                case RmpAssetType.Prop:
                case RmpAssetType.Camera:
                case RmpAssetType.Character:
                case RmpAssetType.Environment:
                case RmpAssetType.Imported_Character:
                case RmpAssetType.Light:
                case RmpAssetType.ClipGroup:
                {
                    var root = GetRootEntityFromRmpAsset(asset);
                    if (root == null)
                    {
                        _logger.Warning($"No entity asset with assetId, {asset.asset_id}, exists in this scene.");
                        return true;
                    }
                    world.RemoveAndResolveDependencies(root);
                    RemoveAssetFromAssetMap(root);
                    return true;
                }
                case RmpAssetType.Timeline:
                    return true;
                case RmpAssetType.Filter:
                    return true;
                case RmpAssetType.Action:
                {
                    // Live actions are matched by the asset id from the map. GetAssetId logs a
                    // warning for each live action that has no mapping while the search runs.
                    var action = world.animation.sceneLiveActions.Find(x => GetAssetId(x) == asset.asset_id);
                    if (action == null)
                    {
                        _logger.Warning($"No action asset with assetId, {asset.asset_id}, exists in this scene.");
                        return true;
                    }
                    world.RemoveAndResolveDependencies(action);
                    RemoveAssetFromAssetMap(action);
                    return true;
                }
                case RmpAssetType.Take:
                    // First, look inside AnimationTakePlayer.
                    
                    if (new List<IClipPlayer>(world.animation.sceneAnimationClips)
                            .Find(x => GetAssetId(x as SceneElement) == asset.asset_id) 
                        is AnimationClip animationTakePlayer)
                    {
                        world.RemoveAndResolveDependencies(animationTakePlayer);
                        RemoveAssetFromAssetMap(animationTakePlayer);
                        return true;
                    }
                    
                    // Second, Look for the asset inside LiveActorClips
                    if (new List<LiveActorClip>(world.animation.sceneLiveActorClips).Find(x => GetAssetId(x) == asset.asset_id) is {} liveActorClip)
                    {
                        world.RemoveAndResolveDependencies(liveActorClip);
                        RemoveAssetFromAssetMap(liveActorClip);
                        return true;
                    }

                    _logger.Warning(
                        $"No clip asset with assetId, {asset.asset_id}, exists in this scene."); 
                    return true;
                case RmpAssetType.Folder:
                    if (FindFolderById(FolderId.FromString(asset.asset_id.Value)) is {} folderElement)
                    {
                        RemoveFolderFromFolderMap(asset);
                        folderElement.EmptyContents();
                        ClipFolders.Remove(folderElement);
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Reconciles one clip's folder membership between its old and new record. IsInFolder reads
        /// the old record here, because the caller replaces it afterwards. For example, when a clip
        /// moves from folder A to folder B, only the third block runs: it leaves A and joins B.
        /// </summary>
        private void HandleFolderIdInRmpAsset(RmpAsset asset,ISceneElement clip,FolderCategory category,RmpAsset oldAsset)
        {
            if (StudioFolder.IsEmptyFolderId(asset.folder_id) && IsInFolder(clip, out FolderId _))
            {
                // Runs when the new record has no folder but the clip is still in its old one, so
                // the clip is taken out of the folder its previous record named.
                var oldFolder = FindFolderById(oldAsset.folder_id, category);
                if (!oldFolder.Contains(clip))
                    _logger.Error($"[UpdateNotificationTake]: clip {clip.name} should be in {oldFolder.name} and is not");
                oldFolder.RemoveElementFromFolder(clip);
            }

            // if asset is newly added to a specific folder
            if (!StudioFolder.IsEmptyFolderId(asset.folder_id) && !IsInFolder(clip, out FolderId _))
            {
                // Runs when the clip was in no folder and now has one. An error is logged if the
                // clip is somehow already listed there.
                var newFolder = FindFolderById(asset.folder_id, category);
                if (!newFolder.Contains(clip))
                    newFolder.AddElementToFolder(clip);
                else
                    _logger.Error($"[UpdateNotificationTake]: clip {clip.name} should NOT be in {newFolder.name} and is");
            }

            if (!StudioFolder.IsEmptyFolderId(asset.folder_id) &&
                asset.folder_id != oldAsset.folder_id &&
                IsInFolder(clip, out FolderId _))
            {
                var oldFolder = FindFolderById(oldAsset.folder_id, category);
                var targetFolder = FindFolderById(asset.folder_id, category);
                oldFolder.RemoveElementFromFolder(clip);
                targetFolder.AddElementToFolder(clip);
            }
        }
        
        /// <summary>
        /// Linear scan for the first mapped element with this asset id, cast to Entity. Returns
        /// null when none matches.
        /// </summary>
        private Entity GetRootEntityFromRmpAsset(RmpAsset asset)
        {
            Entity root = null;
            foreach (var item in _sceneElementToRmpAsset)
            {
                if (item.Value.asset_id == asset.asset_id)
                {
                    root = (Entity) item.Key;
                    break;
                }
            }
            return root;
        }
        
        private ISceneElement GetISceneElement(RmpAsset asset) => GetISceneElement(asset.asset_id);
        /// <summary>
        /// A null id returns null at once. Unlike GetSceneElement(AssetId), a failed scan logs
        /// nothing.
        /// </summary>
        private ISceneElement GetISceneElement(AssetId assetId)
        {
            if (assetId == null) return null;
            ISceneElement sceneElement = null;
            foreach (var item in _sceneElementToRmpAsset)
            {
                if (item.Value.asset_id == assetId)
                {
                    sceneElement = item.Key;
                    break;
                }
            }
            return sceneElement;
        }
        
        /// <summary>
        /// Logs an error with the element's name and type and returns null when the element is
        /// unmapped. Callers such as GetRmpAssets can therefore receive nulls.
        /// </summary>
        private RmpAsset GetRmpAsset(ISceneElement sceneElement)
        {
            if (!_sceneElementToRmpAsset.TryGetValue(sceneElement, out RmpAsset rmpAsset))
                _logger.Error(
                    "[GetRmpAssetFromSelection] _sceneElementToRmpAsset does not contain {SceneElementName} ({SceneElementType})",
                    sceneElement.name, StudioSceneHelper.GetSceneElementType(sceneElement));
            return rmpAsset;
        }
        
        private List<RmpAsset> GetRmpAssets(List<ISceneElement> sceneElements)
            => sceneElements.Select(x => GetRmpAsset(x)).ToList();

        /// <summary>
        /// Creates the StudioFolder only when no folder with this id is known, so repeated
        /// notifications do not add duplicates. The information log is written either way.
        /// </summary>
        private void LoadFolderAsset(RmpAsset sceneAsset)
        {
            var loadedFolder =
                FindFolderById(FolderId.FromString(sceneAsset.asset_id.Value));
            if (loadedFolder == null) InitializeSceneFolder(sceneAsset);

            _logger.Information(
                $"[Entities] IStudioScene: Folder downloaded and ready. assetid:{sceneAsset.asset_id}");
        }

        /// <summary>
        /// Creation paths call this once the backend has returned an asset, so the element becomes
        /// resolvable for later commands.
        /// </summary>
        private void FinalizeSceneElementAsset(ISceneElement sceneElement, RmpAsset rmpAsset)
        {
            AddAssetToAssetMap(rmpAsset, sceneElement);
        }
        
        /// <summary>
        /// As an async void handler it cannot be awaited by the command manager. The rethrown
        /// exception is therefore raised on the synchronization context that was active when the
        /// handler started, not to the caller of Do.
        /// </summary>
        private async void EntitiesCommandManager_onCommandApplied(object sender, CommandEventArgs e)
        {
            try
            {
                await ApplyCommands(e);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to apply command");
                throw;
            }
        }

        /// <summary>
        /// Each change in a command is resolved to its owning scene element and then to that
        /// element's asset. The first change that cannot be resolved throws before anything is
        /// uploaded, so a command's changes are sent in a single call with one timestamp.
        /// </summary>
        private async Task ApplyCommands(CommandEventArgs e)
        {
            List<Tuple<RmpAsset, SerializedPropertyChange>> changes = new List<Tuple<RmpAsset, SerializedPropertyChange>>();
            foreach (var propertyChange in e.Changes)
            {
                SceneElement sceneElement = GetSceneElement(propertyChange);

                if (sceneElement == null)
                {
                    throw new InvalidOperationException(
                        GetType().Name + "." + nameof(EntitiesCommandManager_onCommandApplied) + " - " +
                        nameof(SceneElement) + " not found to apply change");
                }

                if (!_sceneElementToRmpAsset.TryGetValue(sceneElement, out var asset))
                {
                    throw new InvalidOperationException($"{GetType().Name}" +
                                                        $".{nameof(EntitiesCommandManager_onCommandApplied)} - Asset Id" +
                                                        $" {sceneElement.name} not found to apply change: {e}");
                }
                changes.Add(new Tuple<RmpAsset, SerializedPropertyChange>(asset, propertyChange));
            }
            
            await sceneAPI.AddSceneAssetModifications(changes, SyncingHelper.GetUnixNow());
        }
        
        /// <summary>
        /// The first path segment selects how the owner is found. Direct prefixes name the
        /// element's own guid. For an action path, the owner is the clip whose layers contain that
        /// action, which for a group is the individual grouped clip. For a component path, segment
        /// 1 is the component guid and the owner is its entity. An unresolved guid becomes
        /// Guid.Empty for the final lookup.
        /// </summary>
        private SceneElement GetSceneElement(SerializedPropertyChange propertyChange)
        {
            Guid? findGuid = null;
            Guid guid = SerializedPropertyChange.GetGuidFromMessagePath(propertyChange.path);
            var pathArray = propertyChange.path.Split('/');
            switch (pathArray[0])
            {
                case nameof(Entity) or nameof(TakeProperty) or nameof(BaseClip) or nameof(ActionProperty) or "Action":
                    findGuid = guid;
                    break;
                case SerializedPropertyChange.CLIPACTION_PREFIX:
                {
                    // The first clip, or grouped clip, with a layer whose action matches sets
                    // findGuid, and the outer loop stops after that player.
                    foreach (var clipPlayer in world.animation.sceneAnimationClips)
                    {
                        if (clipPlayer is AnimationClip clip)
                        {
                            foreach (var layer in clip.GetLayers())
                            {
                                if (layer.action.guid == guid)
                                {
                                    findGuid = clip.guid;
                                    break;
                                }
                            }
                        }
                        else if (clipPlayer is ClipGroup clipGroupPlayer)
                        {
                            foreach (var clipRef in clipGroupPlayer.GetClips())
                            {
                                foreach (var layer in clipRef.GetLayers())
                                {
                                    if (layer.action.guid == guid)
                                    {
                                        findGuid = clipRef.guid;
                                        break;
                                    }
                                }
                                
                                if (findGuid.HasValue) break;
                            }
                        }
                        
                        if (findGuid.HasValue) break;
                    }

                    // Live actor clips are searched as well. After a match in the animation clips,
                    // this loop checks only the first live actor clip before its break condition
                    // stops it.
                    foreach (var liveActorClip in world.animation.sceneLiveActorClips)
                    {
                        foreach (var layer in liveActorClip.GetLayers())
                        {
                            if (layer.action.guid == guid)
                            {
                                findGuid = liveActorClip.guid;
                                break;
                            }
                        }

                        if (findGuid.HasValue) break;
                    }
                    break;
                }
                case SerializedPropertyChange.ENTITY_COMPONENT_METHOD_PREFIX or nameof(EntityComponentProperty):
                    // Segment 1 is parsed as a Guid, so a path without a valid guid there throws
                    // FormatException before the null check below.
                    var component = (world.GetComponentByID(new Guid(pathArray.ElementAt(1))));
                    if (component == null)
                    {
                        throw new InvalidOperationException($"{GetType().Name}" +
                                                            $".{nameof(EntitiesCommandManager_onCommandApplied)} - " +
                                                            $"Couldn't find component with guid:{pathArray.ElementAt(1)} " +
                                                            $"for SerializedPropertyChanges type {propertyChange.path} " +
                                                            $"and value {propertyChange.ReadValues()}");
                    }
                    findGuid = component.entity.guid;
                    break;
                case SerializedPropertyChange.CLIP_GROUP_PROPERTY_PREFIX:
                    var clipGroupGuid = Guid.Parse(pathArray.ElementAt(1));
                    var clipGroup = world.GetClipGroupByID(clipGroupGuid);
                    if(clipGroup == null)
                    {
                        throw new InvalidOperationException($"{nameof(Entities.Animation.ClipPlayer.ClipGroup)} with Id:{clipGroupGuid} not found");
                    }

                    findGuid = clipGroup.guid;
                    break;
                // These packed changes come from the migration tuples built in GetMigrateCommands
                // and must arrive here already split.
                case "MultiplePropertiesPrefix":
                    throw new InvalidOperationException(GetType().Name + "." +
                                                        nameof(EntitiesCommandManager_onCommandApplied) +
                                                        " - MULTIPLE_PROPERTIES_PREFIX should already have been dealt with in EntitiesCommandManager.");
                default:
                    throw new InvalidOperationException($"{GetType().Name}" +
                                                        $".{nameof(EntitiesCommandManager_onCommandApplied)} - " +
                                                        $" Serialized property change not recognized. Path:{propertyChange.path}, " +
                                                        $"value:{propertyChange.ReadValues()}");
            }
                
            return world.GetSceneElementByID(findGuid ?? Guid.Empty);
        }
        
        /// <summary>
        /// Overwrites any existing record for the element. A null element only logs a warning and
        /// leaves the map unchanged.
        /// </summary>
        internal void AddAssetToAssetMap(RmpAsset asset, ISceneElement sceneObject)
        {
            if (sceneObject == null)
            {
                _logger.Warning($"Trying to map a null SceneObject to asset id:{asset.asset_id}");
                return;
            }

            _sceneElementToRmpAsset[sceneObject] = asset;
        }
        
        internal void AddFolderToFolderMap(RmpAsset asset, StudioFolder folder)
        {
            if (folder == null)
            {
                _logger.Warning($"Trying to map a null Folder to asset id:{asset.asset_id}");
                return;
            }

            // A later folder assigned to the same RmpAsset instance replaces the earlier one.
            _rmpAssetToFolder[asset] = folder;
        }
        
        internal void AddAssetGroupToDictionary(AssetId assetId, RmpAssetGroup assetGroup)
        {
            if (assetGroup == null)
            {
                _logger.Warning($"Trying to map a null SceneObject to asset id:{assetId}");
                return;
            }

            // A null group is logged and skipped; otherwise the entry for this id is overwritten.
            _clipGroupAssetIdToRmpAssetGroup[assetId] = assetGroup;
        }

        internal void RemoveAssetFromAssetMap(ISceneElement sceneObject)
        {
            _sceneElementToRmpAsset.Remove(sceneObject);
        }
        
        internal void RemoveFolderFromFolderMap(RmpAsset folder)
        {
            _rmpAssetToFolder.Remove(folder);
        }
        
        internal void RemoveAssetGroupFromDictionary(AssetId assetId)
        {
            // A missing key is logged as an error and treated as done.
            if (!_clipGroupAssetIdToRmpAssetGroup.ContainsKey(assetId))
            {
                _logger.Error($"[RemoveAssetGroupFromDictionary]: clipGroupAssetIdToRmpAssetGroup does not contain key {assetId}");
                return;
            }
            _clipGroupAssetIdToRmpAssetGroup.Remove(assetId);
            
        }
        
        /// <summary>
        /// Returns null with a warning for an unmapped element. The delete notification searches
        /// rely on that null not matching a real asset id.
        /// </summary>
        internal AssetId GetAssetId(ISceneElement sceneObject)
        {
            if (_sceneElementToRmpAsset.TryGetValue(sceneObject, out var asset))
            {
                return asset.asset_id;
            }
            else
            {
                _logger.Warning($"Scene object with guid: {sceneObject.guid} and name: {sceneObject.name}, has not been mapped to an asset ID ");
            }

            return null;
        }
        
        internal ISceneElement GetSceneElement(AssetId assetId)
        { 
            // Linear scan for the first element whose record has this asset id. A miss is logged
            // as an error and returns null.
            foreach (var item in _sceneElementToRmpAsset)
            {
                if (item.Value.asset_id == assetId) return item.Key;
            }
            
            _logger.Error($"Trying to get a SceneElement with asset id:{assetId}, but couldn't be found in dictionary");
            return null;
        }
        
        internal void SetSceneElementSyncingComplete(RmpAsset asset)
        {
            // The element found by asset id is marked as synced.
            var sceneElement = GetSceneElement(asset.asset_id);
            sceneElement.SetSyncingComplete();
        }
        
        /// <summary>
        /// Get the count of the scene elements and commands that are still not really uploaded to backend
        /// </summary>
        /// <returns>The count of the un-backend-saved scene elements and commands</returns>
        public int GetUnsyncedDataCount()
        {
            // Adds the cached failed commands to the elements whose syncing is incomplete: root
            // entities, animation clips, live actions and live actor clips. Child entities are not
            // counted separately, and the world must be loaded.
            return _cachedFailedCommands.Count +
                   world.RootEntities.Count(x => !x.IsSyncingComplete()) +
                   world.animation.sceneAnimationClips.Count(x => !x.IsSyncingComplete()) +
                   world.animation.sceneLiveActions.Count(x => !x.IsSyncingComplete()) +
                   world.animation.sceneLiveActorClips.Count(x => !x.IsSyncingComplete());
        }
        
#region LOGIC FOR HANDLES

        /// <summary>
        /// Retrieves the current frame streamer. If LoadWorld hasn't been called yet, this will throw an exception since we need to wait for the
        /// world to have been loaded.
        /// </summary>
        public IStudioLiveStreamer GetStudioLiveStreamer() => _liveStreamer ?? throw new InvalidOperationException("Live streamer is not initialized until LoadWorld has been called");
        
#endregion // LOGIC FOR HANDLES
        
        /// <summary>
        /// Sets the CoilPro residual volume as active. What this essentially means is that we are checking Live Residual Volume changes from id "LiveResidual"
        /// and when MCU reports residual volume changes we are simulating that an Action is live paired. What is necessary, is that every clip/scene that has CoilPro residual
        /// plugin active should have the id's sceneGuid_residualVolume or clipGuid_residualVolume. We don't check for Scene/Clip active type, since we do in CoilPro constraints.
        /// ResidualVolume should work in both markets.
        /// The volume plugin MCU currently calculates is:
        /// 1. CoilPro height + 1/2 capture space height + residualThreshold
        /// 2. Volume occupied by CoilPro structure in capture space
        /// Then when we get these values we apply it as the residual volumeType on our plugin.
        /// </summary>
        /// <param name="sceneOrClipId">Id of the active variant clip or scene</param>
        private void SetCoilProResidualVolume(string sceneOrClipId)
        {
            // Without a CoilPro component in the world this does nothing. The id passed in is the
            // scene id or an active clip's guid string.
            var coilProComponent = world.GetCoilPro();
            
            if(coilProComponent == null) return;

            coilProComponent.SetActiveResidualVolume(sceneOrClipId);
        }


        /// <summary>
        /// Creates a new animation clip with the given name and optionally marks it as the active clip.
        /// </summary>
        /// <returns>The created clip</returns>
        public async Task<ClipType> CreateAnimationClip<ClipType>(string takeName, StudioFolder folder = null,
            bool markActiveTake = false, IProgress<float> progress = null) where ClipType : AnimationClip,new()
        {
            // Active status is set only when the clip was added; the non-short-circuit & still
            // evaluates both flags. The clip object is returned even when creation returned false
            // because its guid already existed.
            var clip = new ClipType {name = takeName};            
            bool isAdded = await CreateSceneElement(clip,RmpAssetType.Take,folder);
            
            if (isAdded & markActiveTake)
            {
                world.SetActiveClip(clip);
            }
            return clip;
        }
        
        /// <summary>
        /// Create scene element asset in backend and applies scene element delivery
        /// </summary>
        /// <param name="progress">Sets optional progress status,</param>
        /// <param name="awaitFullUpload"><bool value="true">Prevents changes to be synced in local, until the scene element is fully uploaded. Use for large changes or creation</bool></param>
        /// <param name="folder">Creates scene element within a specific folder</param>
        /// <param name="sceneElement"></param>
        /// <param name="assetType"></param>
        /// <typeparam name="T">ISceneElement object type</typeparam>
        /// <returns>Task Boolean</returns>
        /// <exception cref="Exception">Scene Element Creation failed</exception>
        public async Task<bool> CreateSceneElement<T>(T sceneElement,RmpAssetType assetType, [CanBeNull] StudioFolder folder = null
                , IProgress<float> progress = null, bool awaitFullUpload = false) where T : ISceneElement
        {
            // A name is required. An element whose guid is already in the world is rejected with
            // false. Group assets take the clip group path, and an actor with a Newton component
            // also gets a live actor clip. For an actor, the value returned is the result of
            // creating that live clip.
            if (string.IsNullOrEmpty(sceneElement.name))
                throw new Exception("ISceneElement must have a name before persisting it");

            if (world.GetSceneElementByID(sceneElement.guid) != null)
            {
                _logger.Error($"An item with the same guid already exists, {sceneElement.name}, {assetType}");
                return false;
            }

            if (StudioSceneHelper.IsGroupAsset(sceneElement))
            {
                return await CreateSceneGroupElementImpl(sceneElement, assetType, folder, progress, awaitFullUpload);
            }
            
            // For the Actor asset type the element is read as an Entity, and the Newton component
            // may sit on any child entity.
            if (assetType == RmpAssetType.Actor
                && (sceneElement as Entity).TryGetComponentInChildren<NewtonComponent>(out var newton))
            {
                bool success = await CreateSceneElementImpl(sceneElement, assetType, folder, progress);
                    
                    LiveActorClip liveClip = new LiveActorClip(newton)
                    {
                        name = "Live Clip (" + newton.entity.name + ")"
                    };
                    // Returns the live clip's result. The actor's own creation result in success
                    // is not part of the return value.
                    return await CreateSceneElement(liveClip, RmpAssetType.Take);
            }
            
            return await CreateSceneElementImpl(sceneElement,assetType,folder,progress);

        }

        /// <summary>
        /// Performs the actual task of creating a sceneElement which will be uploaded to backend and stored
        /// to a local file. Use this method if you are neither a clip-group nor a liveclip actor.
        /// The method is being use by the CreateSceneElement(). This method is also responsible for adding the sceneElement to a folder
        /// </summary>
        /// <param name="sceneElement">Entity scene element</param>
        /// <param name="folder">Folder to be placed in</param>
        /// <param name="assetType"></param>
        /// <typeparam name="T">The type of the SceneElement which implements ISceneElement</typeparam>
        /// <returns> Task Boolean</returns>
        private async Task<bool> CreateSceneElementImpl<T>
            (T sceneElement, RmpAssetType assetType, StudioFolder folder = null,
                IProgress<float> progress = null) where T : ISceneElement
        {
            // Progress goes to 0.2 before the upload, 0.9 once the element is mapped and 1 at the
            // end. success is never set to false here, so a failed upload can only surface as an
            // exception from CreateSceneAsset.
            progress?.Report(0.2f);
            bool success = true;

            FolderId folderId = folder?.folderId ?? FolderId.EmptyFolderId;

            RmpAsset rmpAsset = await sceneAPI.CreateSceneAsset(sceneElement, folderId, assetType);
            FinalizeSceneElementAsset(sceneElement, rmpAsset);

            progress?.Report(0.9f);
            if (folder != null)
            {
                folder.AddElementToFolder(sceneElement);
                onSceneElementFolderChangeArgs?.Invoke(this, new SceneElementFolderChangeArgs(sceneElement, null,folder,StudioSceneFolderOperation.MOVE));
            }

            progress?.Report(1f);
            return success;
        }

        /// <summary>
        /// Performs the actual task of creating a sceneElement which will be uploaded to backend and stored
        /// to a local file. Use this method if you are either a clip-group and liveclip actor.
        /// The method is being use by the CreateSceneElement().
        /// </summary>
        /// <param name="sceneElement"></param>
        /// <param name="assetType"></param>
        /// <param name="folder"></param>
        /// <param name="progress"></param>
        /// <param name="awaitFullUpload"></param>
        /// <typeparam name="T">The type of the SceneElement which implements ISceneElement</typeparam>
        /// <returns></returns>
        /// <exception cref="NotSupportedException">This is not a valid type for this method.</exception>
        private async Task<bool> CreateSceneGroupElementImpl<T>
            (T sceneElement, RmpAssetType assetType, StudioFolder folder = null,
                IProgress<float> progress = null, bool awaitFullUpload = false) where T : ISceneElement
        {
            // Only ClipGroup is handled. Any other element judged a group asset throws
            // NotSupportedException.
            if (sceneElement is ClipGroup clipGroup) 
                return await CreateClipGroupImpl(clipGroup, assetType, folder, progress, awaitFullUpload);

            throw new NotSupportedException($"SceneElement explicitly type not recognized. Type:{sceneElement.GetType()}");
        }

        /// <summary>
        /// Checks whether deletion is allowed. For a group, its clips are deleted first. For an
        /// actor entity, its live actor clip is deleted first. The backend asset is deleted next,
        /// then the group record and the textures where they apply, and finally folder membership.
        /// Removal from the local world is not done in this method.
        /// </summary>
        public async Task<bool> DeleteSceneElement(ISceneElement sceneElement)
        {
            if (!StudioSceneHelper.CanBeDeleted(sceneElement, this)) return false;
            
            // Uses the indexer, so an element that passes CanBeDeleted but has no asset record
            // throws KeyNotFoundException.
            var rmpAsset = _sceneElementToRmpAsset[sceneElement];
            // Do the scene element have a clip group reference?
            bool isGroupAsset = StudioSceneHelper.IsGroupAsset(sceneElement);
            bool success;
            if(isGroupAsset)
            {
                sceneElement.SetIsSyncing(true);
                // Delete all the SceneElements that clip group has reference to
                success = await DeleteSceneElementDependencies(sceneElement);
                // When a grouped clip fails to delete, syncing is switched off again and the group
                // itself is kept.
                if (!success)
                {
                    _logger.Warning("Deleting failed for {SceneElement}: aborting", sceneElement.name);
                    sceneElement.SetIsSyncing(false);
                    return false;
                }
            }
            
            // Remove Live Actor clips from dependencies, this would be a sanity check in case the live actor clips failed to delete.
            // If a deletion is requested and there exists a live actor clip with the same actor, then it can be deleted
            // (because clips may not share the same actor)
            if (sceneElement is Entity entity && entity.TryGetComponentInChildren<NewtonComponent>(out var newton))
            {
                var actorClip = world.GetLiveActorClip(newton);
                // A failure deleting the live actor clip stops the actor's own deletion, returning
                // false.
                success = await DeleteSceneElement(actorClip);
                if (!success)
                {
                    _logger.Warning("Deleting failed for {SceneElement}: aborting. Could not delete live actor clip", sceneElement.name);
                    return false;
                }
            }

            success = await sceneAPI.DeleteSceneAsset(rmpAsset);
            if (!success)
                return false;

            if (isGroupAsset)
            {
                // The group record is keyed by the group's own asset id, as stored by
                // CreateClipGroupNewSyncFrameworkImpl.
                var assetGroup = _clipGroupAssetIdToRmpAssetGroup[rmpAsset.asset_id];
                await sceneAPI.DeleteSceneAssetGroup(assetGroup, assetGroup.asset_id, true);
                _clipGroupAssetIdToRmpAssetGroup.Remove(rmpAsset.asset_id);
            }

            if (sceneElement is Entity entityElement)
                await DeleteTexturesInEntityHierarchy(entityElement, rmpAsset);
            
            RemoveSceneElementFromFolder(sceneElement, rmpAsset);
            
            return success;
        }

        /// <summary>
        /// Deletes a group's clips all at once and returns true only if every deletion succeeded. A
        /// non-group element has no dependencies and returns true.
        /// </summary>
        private async Task<bool> DeleteSceneElementDependencies(ISceneElement sceneElement)
        {
            List<Task<bool>> taskList = new List<Task<bool>>();

            if (sceneElement is ClipGroup clipGroup)
            {
                var clips = clipGroup.GetClips();
                foreach (var animationClip in clips)
                {
                    taskList.Add(DeleteSceneElement(animationClip));
                }
            }
            await Task.WhenAll(taskList);

            foreach (var task in taskList)
            {
                if (!task.Result) return false;
            }

            return true;
        }

        /// <summary>
        /// Every texture type present on each material in the hierarchy is deleted in turn. Each
        /// request uses the root asset's id with the texture id and md5, so a hierarchy with two
        /// materials of three textures each sends six requests.
        /// </summary>
        private async Task DeleteTexturesInEntityHierarchy(Entity targetEntity, RmpAsset rmpAsset)
        {
            foreach (var hierarcyEntity in new AllEntitiesInHierarchyEnumerable(targetEntity))
            {
                var materialComponents = hierarcyEntity.GetComponents<MaterialComponent>();
                
                if(materialComponents == null)
                    continue;

                foreach (var materialComponent in materialComponents)
                {
                    if (materialComponent.textures == null || materialComponent.textures.Count == 0)
                        continue;
                    
                    var textureEnumerator = new TextureTypeEnumerator();
                    foreach (var textureType in textureEnumerator)
                    {
                        if (!materialComponent.textures.ContainsKey(textureType))
                            continue;
                        
                        var materialComponentTexture = materialComponent.textures[textureType];
                        await sceneAPI.DeleteTextureAsset(rmpAsset.asset_id, materialComponentTexture.textureId, 
                            TimestampHelper.GetUnixNow(), materialComponentTexture.md5);
                    }
                }
            }
        }

        private void EntitiesSynchronizationManager_onSyncChangeApplied(object sender, SerializedPropertyChange e)
        {
            // Forwards a synced change to onRemoteChangesApplied with this scene as sender, as
            // RaiseRemoteChangesApplied does below.
            onRemoteChangesApplied?.Invoke(this, e);
        }

        internal void RaiseRemoteChangesApplied(SerializedPropertyChange e)
        {
            onRemoteChangesApplied?.Invoke(this,e);
        }
        
        internal async Task<bool> CreateClipGroupImpl(ClipGroup sceneElement,
            RmpAssetType assetType, StudioFolder folder = null,
            IProgress<float> progress = null, bool awaitFullUpload = false)
        {
            // success never becomes false on this path; upload failures surface as exceptions from
            // the creation call.
            bool success = true;
            FolderId folderId = folder?.folderId ?? FolderId.EmptyFolderId;

            await CreateClipGroupNewSyncFrameworkImpl(sceneElement, assetType, progress, folderId);

            progress?.Report(0.9f);
            if (folder != null)
            {
                folder.AddElementToFolder(sceneElement);
                onSceneElementFolderChangeArgs?.Invoke(this, new SceneElementFolderChangeArgs(sceneElement, null,folder,StudioSceneFolderOperation.MOVE));
            }

            progress?.Report(1f);
            return success;
        }

        /// <summary>
        /// Creates and uploads the ClipGroup to backend. This is the new and prefers way to create a clip group asset.
        /// This should be used instead of CreateClipGroupOldImpl
        /// </summary>
        /// <param name="sceneElement"></param>
        /// <param name="assetType"></param>
        /// <param name="progress"></param>
        /// <param name="folderId"></param>
        private async Task CreateClipGroupNewSyncFrameworkImpl(ClipGroup sceneElement, RmpAssetType assetType, IProgress<float> progress, FolderId folderId)
        {
            // The returned group lists one asset per clip in GetClips order, followed by the
            // group's own asset. For a group of three clips, assets 0 to 2 map the clips, asset 3
            // maps the group, and asset 3's id keys the group record.
            progress?.Report(0.2f);
            
            RmpAssetGroup groupAssets = await sceneAPI.CreateSceneClipGroupAssets(sceneElement, GuidFactory.GenerateUniqueGuidAsString(),folderId,assetType);
            
            // Add RmpSceneAssetGroup to dictionary
            _clipGroupAssetIdToRmpAssetGroup[groupAssets.assets[groupAssets.assets.Count- 1].asset_id] = groupAssets;
                    
            // Finalize each of clips in clipGroup
            for (int i = 0; i < groupAssets.assets.Count- 1; i++)
            {
                // Mapping sceneElement (AnimationClip) clip to asset
                FinalizeSceneElementAsset(sceneElement.GetClips()[i], groupAssets.assets[i]);
            }
            
            // Finalize clipGroup
            FinalizeSceneElementAsset(sceneElement, groupAssets.assets[groupAssets.assets.Count- 1]);
        }

        /// <summary>
        /// This method is OLD, and should not be used for creating of clip groups. Use CreateClipGroupNewSyncFrameworkImpl
        /// </summary>
        /// <exception cref="Exception"></exception>
        [Obsolete]
        private async Task CreateClipGroupOldImpl
            (ClipGroup sceneElement, RmpAssetType assetType,
                StudioFolder folder, IProgress<float> progress, 
                bool awaitFullUpload, FolderId folderId)
        {
            // Older group creation. It uploads each clip concurrently, waits a fixed second,
            // rejects the group if any clip failed to sync, then creates the group asset and an
            // asset group. The asset group lists the clip ids with the group's id last, the same
            // order the newer path relies on.
            List<Task> taskList = new List<Task>();
            var animationClips = sceneElement.GetClips();
            progress?.Report(0.2f);
            
            // Esnure we are in Syncing Mode so our entire group is visible in the correct order before uploading is complete
            sceneElement.SetIsSyncing(true);

            foreach (AnimationClip clip in animationClips) 
                taskList.Add(CreateSceneElementImpl(clip, RmpAssetType.Take, folder, progress));
            
            await Task.WhenAll(taskList);

            await Task.Delay(1000);
            
            progress?.Report(0.8f);

            List<AssetId> assetIds = new List<AssetId>();
            foreach (AnimationClip clip in animationClips)
            {
                if(clip.isSyncingFailed)
                {
                    throw new Exception($"[CreateClipGroupImpl]: Failed to upload contained clip with id: {clip.guid}");
                }
                
                // Save active clips in dictionary by assetId.
                assetIds.Add(_sceneElementToRmpAsset[clip].asset_id);
            }
            
            progress?.Report(0.85f);

            // No unresolved sceneElements, let's save the clipGroup in database and create a file for it.
            var rmpAsset = await sceneAPI.CreateSceneAsset(sceneElement, folderId, assetType);
            assetIds.Add(rmpAsset.asset_id);
            
            var assetGroup =
                await sceneAPI.CreateSceneAssetGroup(GuidFactory.GenerateUniqueGuidAsString(),sceneElement.name,
                    assetIds.ToArray(),SyncingHelper.GetUnixNow());

            if (assetGroup == null)
            {
                throw new Exception("[CreateClipGroup]: failed to upload scene AssetGroup");
            }

            _clipGroupAssetIdToRmpAssetGroup[rmpAsset.asset_id] = assetGroup;
            // All Tasks are completed successfuly
            FinalizeSceneElementAsset(sceneElement, rmpAsset);
        }
        
        private async Task<bool> SyncFbxWorld(RmpAssetType assetType, World newFile)
        {
            // Only the first root entity of the imported world is uploaded. It and every imported
            // clip are created concurrently.
            Entity entityHierarchy = newFile.RootEntities[0];
            List<IClipPlayer> animationClips = newFile.animation.sceneAnimationClips.ToList();
            
            var createSceneAssetTask = CreateSceneElement(entityHierarchy, assetType);
            
            List<Task<bool>> clipTaskList = new List<Task<bool>>();
            for (int i = 0; i < animationClips.Count; ++i)
            {
                clipTaskList.Add(CreateSceneElement(animationClips[i] as SceneElement, RmpAssetType.Take));
            }

            await createSceneAssetTask;
            await Task.WhenAll(clipTaskList);
            // The individual creation results are ignored, so this returns true once every task
            // finishes; failures can only arrive as exceptions.
            return true;
        }
        
        public async Task<bool> ImportFBXFile(string fbxFilePath, FbxImporterOptions fbxImporterOptions,
            RmpAssetType assetType)
        {
            var newFile = await new FbxImporter().ReadWorldAsync(fbxFilePath, fbxImporterOptions);
            var result = await SyncFbxWorld(assetType, newFile);
            // The error notification appears only on a false result. Exceptions from the importer
            // or the uploads propagate without it.
            if(!result)
                NotificationSystem.Log($"Fail to import FBX file {Path.GetFileName(fbxFilePath)}.", NotificationType.Error);

            return result;
        }
        
        /// <summary>
        /// Built fluently: FromValidatorResult copies validity, message and file properties, then
        /// Failed or Completed overwrites the outcome. For example, a valid file whose model is
        /// empty ends with Success false, Message "Model is empty" and the validator's
        /// FileProperties kept.
        /// </summary>
        public class ImportCustomCharacterResult
        {
            /// <summary>
            /// True if the file was imported successfully.
            /// </summary>
            public bool Success { get; private set; }
            
            /// <summary>
            /// If not success, a human-readable message that describes why the validation failed
            /// </summary>
            public string Message { get; private set; }
            
            /// <summary>
            /// If success, returns the imported Entity
            /// </summary>
            public Entity Entity { get; private set; }
            
            /// <summary>
            /// A structure containing FBX file properties
            /// </summary>
            public FbxFileProperties FileProperties { get; private set; }

            /// <summary>
            /// The bone map name of the imported character, after importing.
            /// This is a C# classname-supported format that is localized
            /// </summary>
            public string BoneMapName { get; private set; }

            public ImportCustomCharacterResult Failed(string errorMessage)
            {
                Success = false;
                Message = errorMessage;
                return this;
            }
            
            public ImportCustomCharacterResult Completed(Entity entity, ICharacterView boneMapName)
            {
                Success = true;
                Entity = entity;
                // The bone map's type name with "RepresentationView" removed, so a view type named
                // XRepresentationView yields "X".
                BoneMapName = boneMapName.GetType().Name.Replace("RepresentationView", "");
                return this;
            }

            public static ImportCustomCharacterResult FromValidatorResult(FbxValidatorResult result)
            {
                return new ImportCustomCharacterResult()
                {
                    Success = result.IsValid,
                    Message = result.ErrorMessage,
                    FileProperties = result.FileProperties
                };
            }
        }
        
        
        /// <summary>
        /// Takes in a file path for a FBX file and processes it against default assumptions about 
        /// a custom character FBX. The importer parameters are currently hardcoded.
        /// The param cancellationToken, will cancel the import in process if canceled, throwing an 
        /// OperationCanceledException.
        /// If the import is successful, the result will contain the imported Entity. 
        /// The imported file will be setup as a valid custom character before being returned. It will not be added to the world
        /// and is therefore not actively contributing to the scene.
        /// It will have a ImportedCharacterComponent containing information about how it has been imported.
        /// </summary>
        public async Task<ImportCustomCharacterResult> ImportCustomCharacter(string filePath, CancellationToken cancellationToken)
        {
            // Validation runs first and its failure is returned as is. Then the mesh is imported
            // without animations, using the first frame as reference pose. Exactly one root entity
            // is required. The best bone map from the world's set decides which entities are kept,
            // and a skinned mesh is required. Cancellation is checked between these stages.
            var precheckResult = FbxValidator.Validate(filePath, cancellationToken);
            if(!precheckResult.IsValid)
            {
                return ImportCustomCharacterResult.FromValidatorResult(precheckResult);
            }
            cancellationToken.ThrowIfCancellationRequested();

            //Note: Use first keyframe of first clip as reference pose
            var fbxOptions = new FbxImporterOptions {
                    ImportMesh = true,
                    ImportMaterials = true,
                    ImportAnimations = false,
                    OverrideRootName = true,
                    CustomRootName = Path.GetFileNameWithoutExtension(filePath),
                    UseFirstFrameAsReferencePose = true
                };
            
            var ret = await new FbxImporter().ReadWorldAsync(filePath, fbxOptions, cancellationToken);
            if(ret.RootEntities.Count == 0)
            {
                return ImportCustomCharacterResult.FromValidatorResult(precheckResult)
                    .Failed("Model is empty");
            }
            if (ret.RootEntities.Count > 1)
            {
                return ImportCustomCharacterResult.FromValidatorResult(precheckResult)
                    .Failed("Model contains too many root entities");
            }

            cancellationToken.ThrowIfCancellationRequested();

            var root = ret.RootEntities[0];
            
            _logger.Debug("[ImportCustomCharacter] analysing root entity {root}", root);
            
            // Find bone maps
            var boneMaps = world.GetAvailableBoneMaps();
            // A null result means no available bone map fits this hierarchy, and the import fails
            // with "No valid character was found".
            var boneMap = CharacterRepresentationUtils.FindBestCharacterView(root, boneMaps);
            if(boneMap == null)
            {
                return ImportCustomCharacterResult.FromValidatorResult(precheckResult)
                    .Failed("No valid character was found");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Entities outside the chosen bone map's hierarchy are stripped before the
            // skinned-mesh check. That check therefore only sees what remains.
            CharacterRepresentationUtils.RemoveUnrelatedEntities(root, boneMap.GetHierarchy());

            cancellationToken.ThrowIfCancellationRequested();

            if (!root.TryGetComponentInChildren<MeshComponent>(out var meshComponent) || !meshComponent.IsSkinnedMesh)
            {
                return ImportCustomCharacterResult.FromValidatorResult(precheckResult)
                    .Failed("No skinned mesh associated with character!");
            }

            // The components below turn the entity into a custom character: humanoid
            // characterization, import details, a visible animatable, a position offset and
            // default retargeting settings.
            var characterComp = root.AddComponent<HumanoidComponent>();
            if (!CharacterRepresentationUtils.Characterize(characterComp, boneMap, out var errorMessage))
            {
                return ImportCustomCharacterResult.FromValidatorResult(precheckResult)
                    .Failed(errorMessage);
            }

            var importInfo = root.AddComponent<ImportedCharacterComponent>();
            importInfo.SetSourceFilePath(filePath);
            importInfo.SetImportDate(DateTime.Now);

            var animatableComponent = root.AddComponent<AnimatableComponent>();
            animatableComponent.SetEntityVisibilityState(EntityVisibilityState.SHOW);
            
            var localOffset = root.AddComponent<UnpairedRetargetedSkinOffsetComponent>();
            // The offset is taken from the world's free Newton position, so a placeholder spot is
            // chosen before any retargeting.
            localOffset.SetPositionOffset(world.GetFreeNewtonPosition());
            
            var retargetedComponent = root.AddComponent<RetargetedSkinConfigurationsComponent>();
            retargetedComponent.ResetConfigurations();
            
            // The root is detached from the world it belongs to, so the returned entity is
            // standalone and not in this scene.
            root.world.Remove(root);
            cancellationToken.ThrowIfCancellationRequested();
            return ImportCustomCharacterResult.FromValidatorResult(precheckResult)
                .Completed(root, boneMap);
        }

        /// <summary>
        /// Updates changes to studio state and assets before exporting
        /// </summary>
        /// <remarks>
        /// Resulting files are stored in executable folder by default 
        /// in a folder with the same name as the project.
        /// </remarks>
        /// <param name="scenePersistence">The Persistence for loading assets from backend in case they are not present locally</param>
        /// <param name="localTextureLibrary">The texture library for</param>
        /// <param name="task">Task obj with relevant data for the export</param>
        public TaskManagement.ITask ScheduleExportTask(IScenePersistence scenePersistence, LocalTextureLibrary localTextureLibrary, ExportTask task)
        {
            // Needs at least one clip guid and an empty entity list. Clip guids yield clip asset
            // ids, group ids and the root assets of every valid animated target. The filtered
            // export entities are then written into the task and added as dependencies. No
            // filtered entities logs a warning and returns null in place of a task.
            if (task == null) throw new ArgumentNullException(nameof(task));

            if (task.ClipGuidsToExport == null || task.ClipGuidsToExport.Length == 0)
                throw new NullReferenceException("clipsToExport cannot be null or empty");

            HashSet<AssetId> assetIds = new HashSet<AssetId>(task.ClipGuidsToExport.Length);
            HashSet<AssetId> groupIds = new HashSet<AssetId>(task.ClipGuidsToExport.Length);
            HashSet<AssetId> dependencyIds = new HashSet<AssetId>();
            
            for(int i = 0; i < task.ClipGuidsToExport.Length; i++)
            {
                var clipGuid = task.ClipGuidsToExport[i];
                var clipPlayer = world.GetClipPlayerByID(clipGuid);
                
                if(clipPlayer is AnimationClip clip)
                {
                    // A single clip contributes its own asset id. A group contributes its group id
                    // plus each referenced clip's id, so one group of two clips adds one group id
                    // and two asset ids.
                    assetIds.Add(_sceneElementToRmpAsset[clip].asset_id);
                }
                else if (clipPlayer is ClipGroup clipGroup)
                {
                    groupIds.Add(_sceneElementToRmpAsset[clipGroup].asset_id);
                    
                    foreach(var clipReference in clipGroup.clipReferenceList)
                    {
                        assetIds.Add(_sceneElementToRmpAsset[clipReference.clip].asset_id);
                    }
                }
                else
                {
                    throw new NotSupportedException($"Clip Guid cannot be resolved for {clipGuid}:{clipPlayer}.");
                }
                
                foreach(var animatableRef in clipPlayer.GetClips()
                    .SelectMany(clip => clip.GetLayers())
                    .SelectMany(layer => layer.animatables))
                {
                    if (animatableRef.target.IsValid)
                        dependencyIds.Add(_sceneElementToRmpAsset[animatableRef.target.component.entity.root].asset_id);
                }
            }

            if (task.EntityGuidsToExport != null && task.EntityGuidsToExport.Length != 0)
                throw new NotSupportedException("entitiesToExport is not empty!");

            var exposedEntities = FilterExportTargets.FilterExposedEntities(world, task).ToArray();
            _logger.Information($"Filtered entities to export; {exposedEntities.Count()} entities included");
            if (exposedEntities.Count() == 0)
            {
                _logger.Warning("Tried to export with no filtered entities included - cancelling export");
                return null;
            }
            
            // EntityGuidsToExport is replaced with the filtered entities' guids, in filter order.
            task.EntityGuidsToExport = new Guid[exposedEntities.Count()];
            for (int i = 0; i < exposedEntities.Count(); ++i)
            {
                var entity = exposedEntities[i];
                _logger.Information($"Entity to export {i + 1}: {entity.name}");
                task.EntityGuidsToExport[i] = entity.guid;
                dependencyIds.Add(_sceneElementToRmpAsset[entity].asset_id);
            }
            
            return new ExportTaskUsingLocalSyncFiles(scenePersistence, localTextureLibrary,
                teamId, projectId, sceneId, task, SyncingHelper.GetUnixNow(),
                assetIds.ToArray(), groupIds.ToArray(), Array.Empty<AssetId>(), dependencyIds.ToArray());
        }
        
        /// <summary>
        /// Builds a base entity for the asset type, names it after the type, and makes sure it has
        /// an AnimatableComponent. Cameras and lights get their extra component. The entity is then
        /// uploaded. Returns the entity's root on success, or null when CreateSceneElement returns
        /// false.
        /// </summary>
        public async Task<Entity> CreateDefaultAsset(RmpAssetType assetType, StudioFolder folder = null, IProgress<float> progress = null, bool awaitFullUpload = false)
        {
            // Create Entities
            Entity entity;
            switch (assetType)
            {
                case RmpAssetType.Actor:
                    entity = EntityFactory.CreateEntityWithActorProfile();
                    break;
                case RmpAssetType.Prop:
                case RmpAssetType.Imported_Character:
                    // Prop and Imported_Character both start from the root of a generated cube
                    // world.
                    entity = EntityFactory.CreateCubeWorld("Cube").RootEntities[0];
                    break;
                default:
                    entity = EntityFactory.CreateEntityWithTransform(assetType.ToString());
                    break;
            }

            entity.Rename($"{assetType}");
            entity.AddComponentIfNotExist<AnimatableComponent>();

            // Add optional components for the asset type
            switch (assetType)
            {
                case RmpAssetType.Camera:
                    var camera = entity.AddComponent<CameraComponent>();
                    break;
                case RmpAssetType.Light:
                    var light = entity.AddComponent<LightComponent>();
                    break;
            }

            var success = await CreateSceneElement(entity, assetType, folder, progress, awaitFullUpload);
            return success ? entity.root : null;
        }
        
        public SceneElementMetadata GetSceneElementMetadata(ISceneElement sceneElement)
        {
            // Live inputs, CoilPro elements and folders get default metadata. Every other element
            // builds metadata from its asset record, which GetRmpAsset returns as null with a
            // logged error when the element is unmapped.
            return StudioSceneHelper.GetSceneElementType(sceneElement) switch
            {
                SceneElementType.LIVE_INPUT => (default),
                SceneElementType.COIL_PRO => (default),
                SceneElementType.FOLDER => (default),
                _ => (new SceneElementMetadata(GetRmpAsset(sceneElement))),
            };
        }
        
#region LOGIC FOR FOLDERS
        
        /// <summary>
        /// Looks only in CLIPS folders. An element whose record names no known folder counts as
        /// removed. When the folder does not list the element, an error is logged, the DELETE event
        /// is still raised, and false is returned.
        /// </summary>
        private bool RemoveSceneElementFromFolder(ISceneElement sceneElement, RmpAsset rmpAsset)
        {
            var folder = FindFolderById(rmpAsset.folder_id, FolderCategory.CLIPS);
            if (folder == null) return true; // This element is not in a folder

            var success = folder.RemoveElementFromFolder(sceneElement);
            
            if (!success) _logger.Error("Removing sceneElement: " + sceneElement.name + " was no present in folder " + folder.name);
            onSceneElementFolderChangeArgs?.Invoke(this,new SceneElementFolderChangeArgs(sceneElement, folder, null,StudioSceneFolderOperation.DELETE));
            return success;
        }
#endregion
    }
}
