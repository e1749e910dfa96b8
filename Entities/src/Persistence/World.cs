/*
 * Holds a serializable scene of entities and animation clips and runs its live capture and
 * recording. Device frames and whole live input worlds are buffered per device ID as they arrive.
 * PlaybackAtTime applies them to matching live actions only while no clip is active and nothing is
 * recording. StartRecording gathers the recordable live actor clips, starts their live actions and
 * a WorldRecorder, and StopRecording stops them and turns each live layer into a layer of a new
 * ActorClip, returning one clip or a ClipGroup. Remote edits arrive as SerializedPropertyChange
 * objects and are resolved by GUID and path segments to exposed details or synchronized properties
 * and methods; playback, recording setup, clip conversion and scene queries all take playbacklock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading.Tasks;
using MessagePack;
using Serilog;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.LiveInputFrames;
using Entities.Abstractions;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Character.Humanoid;
using Entities.Character.Humanoid.CharacterRepresentation;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Connection;
using Entities.Enumerators;
using static Entities.Events.LiveInputEvents;
using static Entities.Events.WorldEvents;
using Entities.Exceptions;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Persistence.IWorld;
using Entities.Persistence.Serializer;
using Entities.Pipeline.Passes;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.JalvorixCaptureTools.FaceCapture;
using Entities.ExposedDetails;
using Entities.ExposedDetails.DetailContainers;
using Entities.Animation.Constraints;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Synchronization;
using MessagePackDataSerializer = Entities.Persistence.Serializer.MessagePackDataSerializer;

namespace Entities.Persistence
{
    /// <summary>
    /// World is self-contained universe that can be serialized in uasset.
    /// It contains all definitions of actors, Newtons and assets required to create the scene.
    /// It also handles input cache and computes statistics about entities.
    /// </summary>
    [MessagePackObject]
    public class World : IWorld.WorldBase
    {
        #region private fields
        /// <summary>
        /// Take name used when StartRecording receives a blank or whitespace name; StopRecording
        /// may append an index, giving for example "Clip 2".
        /// </summary>
        public const string DEFAULT_CLIP_NAME = "Clip";
        /// <summary>
        /// Prefix for each actor clip when one take covers several actors: they become "Motion 1",
        /// "Motion 2" and so on inside a ClipGroup that carries the take name.
        /// </summary>
        public const string DEFAULT_SUB_CLIP_NAME = "Motion";
        /// <summary>
        /// Key of the StopWatchManager stopwatch that times pending live input processing inside
        /// PlaybackAtTime.
        /// </summary>
        public const int PROCESSING_INPUT_TIME_STOPWATCH_KEY = 905804576;
        /// <summary>
        /// Distance moved along X for each probe in GetFreeNewtonPosition; a spot must be more than
        /// half of it away from every occupied transform.
        /// </summary>
        public const float FREE_SPOT_SEARCH_STEP = 1.0f;
        /// <summary>
        /// Plugin IDs given to the frame buffers created for each device kind and to the live data
        /// statistics reports for that kind.
        /// </summary>
        private const int SMARTSUIT_PRO_PLUGIN_ID = -1663953704;
        private const int SMARTGLOVES_PLUGIN_ID = 1832731038;
        private const int FACE_CAPTURE_PLUGIN_ID = -462091950;
        public static bool USE_CONST_KEY_REDUCER { get; set; }
        /// <summary>
        /// Stopwatch timestamp of the previous call to the tick-based IsTimeToUpdateWorld. It
        /// starts at zero, so the first call counts the whole timestamp as elapsed time, passes the
        /// threshold by far, resets the accumulator to zero and returns true.
        /// </summary>
        [IgnoreMember]
        private long _lastUpdateTicks = 0;
        /// <summary>
        /// Seconds of time not yet consumed by an update step; both IsTimeToUpdateWorld overloads
        /// add to it and subtract from it.
        /// </summary>
        [IgnoreMember]
        private float _accumUpdateTime = 0.0f;
        /// <summary>
        /// Take name fixed by StartRecording; StopRecording builds the clip or group name and the
        /// command API message from it.
        /// </summary>
        [IgnoreMember]
        private string _recordingClipName;
        
        /// <summary>
        /// Object passed unchanged from StartRecording to the onFinishRecording handlers.
        /// </summary>
        [IgnoreMember]
        object _recordingContext;
        /// <summary>
        /// Live actor clips captured when recording starts. While IsRecording is true,
        /// GetRecordableClips returns this list instead of querying the scene, so the set of
        /// recorded actors stays fixed for the whole take.
        /// </summary>
        [IgnoreMember]
        readonly List<LiveActorClip> _clipsToRecordList = new List<LiveActorClip>();
        
        [IgnoreMember]
        private readonly ILogger _logger = Abstractions.Helper.Logger.GetLogger<World>();
        /// <summary>
        /// Character representations returned by GetAvailableBoneMaps; RegisterBoneMap appends to
        /// it without any duplicate check.
        /// </summary>
        [IgnoreMember]
        private readonly List<ICharacterRepresentation> _registeredBoneMaps = new List<ICharacterRepresentation>();
        /// <summary>
        /// One frame buffer per device ID, created by RegisterHubFrameBuffer. It is runtime state
        /// only: it is emptied after deserialization and in ClearWorld, and a snapshot of its
        /// values goes to the recorder when a take starts.
        /// </summary>
        [IgnoreMember]
        internal readonly ConcurrentDictionary<string, LiveInputFrameBuffer> liveInputFrameBuffers = new ConcurrentDictionary<string, LiveInputFrameBuffer>();
        /// <summary>
        /// Newest received live input world per device ID. TrySyncLiveInputWorld overwrites the
        /// entry, so at most one world per device waits for ProcessPendingLiveWorlds.
        /// </summary>
        [IgnoreMember]
        private ConcurrentDictionary<string, WorldBase> inputLatestLiveWorlds = new ConcurrentDictionary<string, WorldBase>();
        /// <summary>
        /// Live input world time last handled per device ID; ProcessPendingLiveWorlds compares
        /// against it to skip worlds it has already applied.
        /// </summary>
        [IgnoreMember]
        private ConcurrentDictionary<string, TimeLong> inputLatestTimeStamps = new ConcurrentDictionary<string, TimeLong>();
        /// <summary>
        /// Set from StartRecording until the take ends or fails to start. While it is set,
        /// PlaybackAtTime and ProcessPendingLiveHubFrames skip per-update live processing, and
        /// SyncBufferedLiveInputKey queues recorder jobs.
        /// </summary>
        [IgnoreMember]
        private WorldRecorder recorder = null;
        #endregion
        
        #region events
        /// <summary>
        /// Raised after a successful start with the recorded entities, and after StopRecording has
        /// built the clip player.
        /// </summary>
        public event EventHandler<OnRecordingStartedEventArgs> onRecordingStarted;
        public event EventHandler<OnRecordingStoppedEventArgs> onRecordingStopped;
        /// <summary>
        /// Raised through RaiseFinishRecording for a submitted take and by OnNewClipBaked for baked
        /// clips.
        /// </summary>
        public event EventHandler<RecordingAssetsEventArg> onFinishRecording;
        /// <summary>
        /// Raised when a take starts and when it stops, with a command API message holding the take
        /// name and the local time as a timecode in SCS mode at rate 100.
        /// </summary>
        public event EventHandler<EntityTypes.CommandApiTypes.CommandAPIRecordingInput> OnStartRecording;
        public event EventHandler<EntityTypes.CommandApiTypes.CommandAPIRecordingInput> OnStopRecording;
        #endregion

        /// <summary>
        /// Only when true does StopRecording serialize each new clip just to log its byte size. The
        /// setter is private and the value starts false.
        /// </summary>
        [IgnoreMember]
        public static bool DO_RECORDING_MEMORY_MEASURE { get; private set; } = false;
        /// <summary>
        /// Time source for a take. StartRecording and StopRecording mark its bounds, and its
        /// duration and reference times set the ranges of the recorded layers.
        /// </summary>
        [IgnoreMember]
        public RecordingDurationProvider recordingDuration { get; private set; }
        
        /// <summary>
        /// Constructor MessagePack uses when reading a world. Besides the indexer, it registers
        /// five built-in character representations and calls InitCoilProSettings, and the other
        /// constructor does neither.
        /// </summary>
        [SerializationConstructor]
        public World()
        {
            // Initialize indexer first because when read from asset, entities will need it for GetEntityByID.
            Indexer = new WorldIndexer(this);
            recordingDuration = new RecordingDurationSystemTime();
            animation = new IWorld.WorldAnimationContainer(_logger);
            _registeredBoneMaps.Add(new AccuRigCharacterRepresentation());
            _registeredBoneMaps.Add(new DefaultJalvorixCharacterRepresentation());
            _registeredBoneMaps.Add(new HumanIKCharacterRepresentation());
            _registeredBoneMaps.Add(new KinectCharacterRepresentation());
            _registeredBoneMaps.Add(new UnrealEngineCharacterRepresentation());
            
            InitCoilProSettings();
        }
        
        /// <summary>
        /// Lighter constructor: it registers no bone maps and skips the coil pro settings, and with
        /// skipIndexer true it leaves Indexer unassigned.
        /// </summary>
        public World(bool skipIndexer = false)
        {
            if (!skipIndexer)
            {
                Indexer = new WorldIndexer(this);
            }
            recordingDuration = new RecordingDurationSystemTime();
            animation = new IWorld.WorldAnimationContainer(_logger);
        }

        /// <summary>
        /// Rebuilds the world in two passes after reading. The first pass gives each entity this
        /// world and registers it, so GUID lookups work. The animation container then restores its
        /// state. Only after that does the second pass resolve dependencies, because an entity may
        /// refer to one that is enumerated after it.
        /// </summary>
        public override void OnDeserialize()
        {
            base.OnDeserialize();
            
            // Initialize indexer first because when read from asset, entities will need it for GetEntityByID.
            Indexer = new WorldIndexer(this);
            
            // First loop will register objects in indexer and fix component references.
            foreach (Entity entity in new AllEntitiesInWorldEnumerable(this))
            {
                entity.SetWorldAndDeserialize(this);
            }
            
            animation.OnDeserialize(this);
            
            // Second loop will resolve content and external dependencies.
            foreach (Entity entity in new AllEntitiesInWorldEnumerable(this))
            {
                entity.ResolveDependencies();
            }
            
            // Frame buffers are excluded from serialization, so any buffers left from before are
            // dropped.
            liveInputFrameBuffers.Clear();
            
            // We add live actor clip that can be used for live feed if none is present.
            if (activeClip == null)
            {
                NotifyLiveClipOnEnter();
            }
        }
        
        /// <summary>
        /// Drops the runtime input buffers and the take name, context and clip list before the base
        /// clears the scene.
        /// </summary>
        public override void ClearWorld()
        {
            liveInputFrameBuffers.Clear();
            ClearRecordingValues();
            base.ClearWorld();
        }
        
        private void ClearRecordingValues() {
            _recordingContext = null;
            _recordingClipName = null;
            _clipsToRecordList.Clear();
        }

        /// <summary>
        /// Collects the distinct live actions behind all layers of the given clips. The set keeps
        /// an action that several layers or clips share only once, so it is prepared, started and
        /// stopped once. Layers whose action is not a BaseLiveAction are skipped.
        /// </summary>
        private HashSet<BaseLiveAction> ConvertClipListIntoActionSet(List<LiveActorClip> actorClips) {
            HashSet<BaseLiveAction> liveActionRecordSet = new HashSet<BaseLiveAction>();
            foreach (var layer in actorClips.SelectMany(clip => clip.GetLayers())) {
                if (layer.action is BaseLiveAction liveAction) {
                    liveActionRecordSet.Add(liveAction);
                }
            }
            return liveActionRecordSet;
        }

        /// <summary>
        /// Starts recording process. You may attach listeners to onRecordingStarted to receive notification.
        /// Beginning from this moment, all changes in world will be accumulated into take once you call StopRecording.
        /// Only those entities will be serialized, which are filter by criterium that they have live input component and belong to any actor.
        /// </summary>
        /// <param name="localTime">Local time of the World in clock ticks. This value can be obtained via function Stopwatch.GetTimestamp().</param>
        //Returns true if started successfuly
        public async Task<bool> StartRecording(TimeLong localTime, string recordingClipName = "", object recordingContext = null) {
            // Clears the values of any previous take first. A blank name becomes
            // DEFAULT_CLIP_NAME.
            ClearRecordingValues();
            _recordingClipName = string.IsNullOrWhiteSpace(recordingClipName) ? DEFAULT_CLIP_NAME : recordingClipName;
            _recordingContext = recordingContext;
            // Get the animated entities
            recordingDuration.StartRecording(this, localTime);
            _clipsToRecordList.Clear();
            HashSet<BaseLiveAction> liveActionRecordSet = new HashSet<BaseLiveAction>();
            Stopwatch sw = Stopwatch.StartNew();
            // Waits on devicePairingEvent with a 500 timeout before taking playbacklock. The
            // result is not checked, so recording goes ahead either way.
            devicePairingEvent.Wait(500);
            lock (playbacklock) {
                // The recorder is created inside the same lock that gathers the clip list. Once it
                // exists, PlaybackAtTime stops consuming live frames each update.
                if (recorder == null) recorder = new WorldRecorder(_logger, recordingDuration, localTime);
                _clipsToRecordList.AddRange(GetRecordableClips());
                liveActionRecordSet = ConvertClipListIntoActionSet(_clipsToRecordList);
            }
            // With no recordable clips the recorder is dropped and the method returns false before
            // any event is raised.
            if (_clipsToRecordList.Count == 0) {
                recorder = null; // release live input frame readers
                _logger.Warning("World.StartRecording: no live clips found");
                return false;
            }
            
            IReadOnlyList<Entity> entitiesToRecord = _clipsToRecordList.GetClipEntities().ToList().AsReadOnly();

            _logger.Information($"Filtered entities to record; {entitiesToRecord.Count()} entities");
            foreach (var e in entitiesToRecord)
                _logger.Information($"Entity {e.name}");
            
            // Every live action registers with the duration provider and prepares with the shared
            // system start time before any of them starts.
            foreach (var liveAction in liveActionRecordSet) {
                recordingDuration.RegisterLiveActionStart(liveAction);
                liveAction.PrepareToStartRecording(recordingDuration.recordingSystemStart);
            }


            // Recording start message for the command API: the local start time as a timecode in
            // SCS mode at rate 100, with the matching frame rate as a float.
            EntityTypes.CommandApiTypes.CommandAPIRecordingInput recordingInput = new EntityTypes.CommandApiTypes.CommandAPIRecordingInput
            {
                isStart = true,
                filename = _recordingClipName,
                time = localTime.ToTimeCodeString(new EntityTypes.TimeFrameRate(EntityTypes.TimeFrameRateMode.SCS, 100d)),
                frameRate = (float)EntityTypes.TimeFrameRate.ToDouble(EntityTypes.TimeFrameRateMode.SCS, 100d)
            };
            OnStartRecording?.Invoke(this, recordingInput);
            
            // Starts the live actions on a pool thread. An action that fails is set to NoRecording
            // and the others go on. Clips are flagged as recording, and the recorder started, only
            // if at least one action started. For example, three actions with one failure give
            // started = 2, and the take continues with two.
            bool isStarted = await Task.Run(()=>
            {
                int started = 0;
                foreach(var liveAction in liveActionRecordSet) {
                    if (!liveAction.StartRecording(TimeLong.zero)) {
                        liveAction.SetRecordingPhase(BaseLiveAction.RecordingPhase.NoRecording);
                    } else ++started;
                }
                foreach (var liveActorClip in _clipsToRecordList)
                {
                    liveActorClip.isRecording = started > 0;   
                }
                // The recorder gets a snapshot list of the current frame buffers; buffers
                // registered later are not in it.
                if (started > 0) recorder.StartRecording(this, liveInputFrameBuffers.Values.ToList());
                return started > 0;
            });
            sw.Stop();
            // If nothing started, the recorder and all take values are cleared and false is
            // returned. By then OnStartRecording has already been raised.
            if (!isStarted) {
                recorder = null; // release live input frame readers
                ClearRecordingValues();
                _logger.Warning("World.StartRecording: no live clips has been started");
                return false;
            }

            _logger.Information($"Start recording preparation time {sw.ElapsedMilliseconds} ms");
            // IsRecording becomes true only now, so until this point GetRecordableClips still
            // queries the scene.
            IsRecording = true;
            onRecordingStarted?.Invoke(this, new OnRecordingStartedEventArgs(entitiesToRecord));
            return true;
        }
        /// <summary>
        /// Stops recording and returns animation clip that was produced during recording process. You may attach listeners to onRecordingStopped to receive notification.
        /// Beginning with this moment, the accumulation process of world changes into the take will stop.
        /// It also restores state of the world to state before recording.
        /// </summary>
        /// <param name="stopTime">Local time of the World to stop at in clock ticks. This value can be obtained via function Stopwatch.GetTimestamp().</param>
        /// <param name="progress">Optional progress reporter. Value is reported as normalized float value.</param>
        public async Task<IClipPlayer> StopRecording(TimeLong stopTime = default, IProgress<float> progress = null, bool autoSubmit = true, bool canceled = false, bool setActiveClip = true) {
            // Progress runs from 0 to 0.8: stopping capture reaches about 0.35, clip conversion
            // 0.45, and submission 0.8.
            progress?.Report(0.0f);
            // Cleared first, so from here on GetRecordableClips queries the scene again rather
            // than returning the take's list.
            IsRecording = false;
            recordingDuration.StopRecording(stopTime);
            
            _logger.Information($"Stop recording, recording duration {recordingDuration}");
            
            // Stop message for the command API, timed at the provider's reference stop time.
            // backToLive is true when the caller will not make the new clip active.
            EntityTypes.CommandApiTypes.CommandAPIRecordingInput recordingInput = new EntityTypes.CommandApiTypes.CommandAPIRecordingInput
            {
                isStart = false,
                filename = _recordingClipName,
                time = recordingDuration.referenceStopTime.ToTimeCodeString(new EntityTypes.TimeFrameRate(EntityTypes.TimeFrameRateMode.SCS, 100d)),
                frameRate = (float)EntityTypes.TimeFrameRate.ToDouble(EntityTypes.TimeFrameRateMode.SCS, 100d),
                backToLive = !setActiveClip
            };
            OnStopRecording?.Invoke(this, recordingInput);
            progress?.Report(0.03f);

            // An empty list means no take was started. Any recorder is stopped and released before
            // EmptyClipException reaches the caller.
            if (_clipsToRecordList.Count == 0) {
                if (recorder != null) {
                    recorder.PrepareToStopRecording();
                    recorder.StopRecording();
                    recorder = null;
                }

                _logger.Error("World:StopRecording no active take set");
                throw new EmptyClipException(
                    "Nothing was recorded. Ensure you have live input devices paired to visible Actors.");
            }

            progress?.Report(0.05f);
            recorder?.PrepareToStopRecording();
            progress?.Report(0.07f);
            // Rebuilt from the same clip list, so it matches the actions StartRecording prepared.
            HashSet<BaseLiveAction> liveActionRecordSet = ConvertClipListIntoActionSet(_clipsToRecordList);
            foreach (var liveAction in liveActionRecordSet) {
                liveAction.PrepareToStopRecording(recordingDuration);
            }

            progress?.Report(0.1f);
            IClipPlayer clipPlayer = null;
            List<AnimationClip> recordedClips = new List<AnimationClip>();
            // Stops the recorder and every live action on a pool thread, then clears isRecording
            // on each live clip. Progress rises from 0.15 in steps of 0.2 divided by the clip
            // count; four clips report 0.2, 0.25, 0.3 and 0.35.
            await Task.Run(() => {
                recorder?.StopRecording();
                progress?.Report(0.15f);
                float progressStep = 0.15f;
                // The list cannot be empty here because the empty case has already thrown, but the
                // guard keeps the divisor above zero.
                float progressInc = 0.2f / (_clipsToRecordList.Count > 0 ? _clipsToRecordList.Count : 1);
                foreach (var liveAction in liveActionRecordSet) {
                    liveAction.StopRecording();
                }
                foreach (var liveActorClip in _clipsToRecordList) {
                    liveActorClip.isRecording = false;
                    progressStep += progressInc;
                    progress?.Report(progressStep);
                }
            });
            // A canceled take returns null once capture has stopped. It builds no clips, raises no
            // stopped events and skips ClearRecordingValues, so the take name, context and list
            // stay set until the next start or ClearWorld.
            if (canceled) {
                recorder = null;
                return clipPlayer;
            }
            
            // Recording will be generation a lot of of baked animation. Baked animation layers all store the time 
            // values, so converting all time values back to the time before recording is a performance bottleneck
            lock (playbacklock) {
                // Conversion runs under playbacklock so playback does not see half-built clips.
                // One serializer is shared for layer copies and size logging.
                MessagePackDataSerializer serializer = new MessagePackDataSerializer();
                
                // Several actors produce a ClipGroup. The index suffix is taken from the existing
                // scene clip names: with "Clip" and "Clip 2" present, the take becomes "Clip 3".
                var isClipGroup = _clipsToRecordList.Count > 1;
                var nextClipIdx = GetNextAnimationClipIndex(_recordingClipName);
                var clipName = nextClipIdx > 1 ? $"{_recordingClipName} {nextClipIdx}" : $"{_recordingClipName}";
                
                foreach (var liveActorClip in _clipsToRecordList)
                {
                    // Each live clip becomes a new ActorClip for the same newton component. Its
                    // layers are read from a snapshot list, so changes made to the live clip
                    // during conversion do not disturb this loop.
                    var newActorClip = new ActorClip(liveActorClip.newton.component);
                    var liveLayers = new List<BaseLayer>(liveActorClip.GetLayers());
                    for (var j = 0; j < liveLayers.Count; j++) {
                        var liveLayer = liveLayers[j];
                        try {
                            switch (liveLayer) {
                                // For a live reference layer, the recorder writes the captured
                                // data into a new layer of the clip.
                                case LiveTimeActionReferenceLayer liveTimeActionLayer: {
                                    recorder.ApplyRecordedLiveLayerIntoANewLayer(liveTimeActionLayer, newActorClip);
                                    break;
                                }

                                // Any other time action instance layer is deep-copied by a
                                // MessagePack round trip. The copy gets fresh action and layer
                                // GUIDs, so it does not collide with the live layer it came from.
                                // It covers 0 to the recording duration and is bound to this world
                                // by Deserialize before it is added.
                                case TimeActionInstanceLayer clipLayer: {
                                    BaseLayer newLayer;
                                    var bytes = serializer.Serialize(clipLayer);
                                    newLayer = serializer.Deserialize<TimeActionInstanceLayer>(bytes);
                                    newLayer.action.ChangeId(GuidFactory.GenerateUniqueGuid());
                                    newLayer.range = new TimeRangeLong(TimeLong.zero, recordingDuration.duration);

                                    newLayer.SetGuid(GuidFactory.GenerateUniqueGuid());
                                    newLayer.Deserialize(this);
                                    newActorClip.AddLayer(newLayer);
                                    break;
                                }

                                // Any other layer type throws. The catch below logs it and moves
                                // on to the next layer, and PostStopRecording still runs for that
                                // layer's live action.
                                default: {
                                    throw new Exception($"Layer type is not correct: {liveLayer.GetType()}");
                                }
                            }
                        } catch (Exception ex) {
                            _logger.Error(ex, $"Failed to apply live layer {liveLayer.FriendlyName}");
                        }
                        (liveLayer.action as BaseLiveAction)?.PostStopRecording();
                    }

                    // Apply start offset
                    if (recordingDuration.referenceStartTime != TimeLong.zero) {
                        // Only time action layers move. Their effective start and end come from
                        // GetRangeStartEnd and are shifted by the reference start time; a layer
                        // spanning 0 to 5 with a reference start of 10 ends up spanning 10 to 15.
                        foreach (var layer in newActorClip.GetLayers()) {
                            var layerRangeStart = layer.range.start;
                            var layerRangeEnd = layer.range.end;
                            if (layer is BaseTimeActionLayer timeLayer) {
                                timeLayer.GetRangeStartEnd(ref layerRangeStart, ref layerRangeEnd);
                                layerRangeStart += recordingDuration.referenceStartTime;
                                layerRangeEnd += recordingDuration.referenceStartTime;
                                layer.CopyRangeFrom(new TimeRangeLong(layerRangeStart, layerRangeEnd));
                            }
                        }
                    }

                    progress?.Report(0.4f);
                    // The root transform is stored only when the clip's main target newton has an
                    // entity transform.
                    var rootTransform = newActorClip.GetMainTargetNewton()?.entity.transform;
                    if (rootTransform != null) {
                        newActorClip.StoreRootTransform(rootTransform);
                    }
                    newActorClip.isRecording = false;
                    // A single take gets the computed take name. In a group, clips are numbered by
                    // their position in recordedClips, starting at "Motion 1".
                    newActorClip.name = isClipGroup ? $"{DEFAULT_SUB_CLIP_NAME} {recordedClips.Count + 1}" : clipName;
                    // Makes the play range match the span of the clip's layers, including the
                    // shift applied above.
                    newActorClip.SetPlayRangeToLayersRange();
                    recordedClips.Add(newActorClip);
                    // Hands the live clip to the coil pro handling for the end of recording.
                    StopRecordingForLiveClipWithCoilPro(liveActorClip);
                    
                    // Serializing the clip here only measures its size for the log; the bytes are
                    // discarded.
                    if (DO_RECORDING_MEMORY_MEASURE) {
                        var bytesTest = serializer.Serialize(newActorClip);
                        Time newClipDuration = new Time(newActorClip.GetDuration());
                        _logger.Information(
                            $"newActorClip {newActorClip.name} length {newClipDuration} size is {bytesTest.Length} bytes");
                    } else {
                        Time newClipDuration = new Time(newActorClip.GetDuration());
                        _logger.Information(
                            $"newActorClip {newActorClip.name} length {newClipDuration}");
                    }
                }

                // A group is named with the take name. A single clip is returned as it is and
                // keeps the name set above.
                if (isClipGroup) {
                    clipPlayer = new ClipGroup(clipName, recordedClips);
                }
                else {
                    clipPlayer = recordedClips[0];
                }
                // Releasing the recorder inside the lock lets the next PlaybackAtTime consume live
                // frames again.
                recorder = null;
                progress?.Report(0.45f);
            }

            // Raised outside playbacklock, so handlers may call back into methods that take it.
            onRecordingStopped?.Invoke(this, new OnRecordingStoppedEventArgs(clipPlayer));
            // With autoSubmit, RaiseFinishRecording blocks until a handler signals. Only then, if
            // setActiveClip is true, does the result become the active clip.
            if (autoSubmit) {
                RaiseFinishRecording(clipPlayer);
                progress?.Report(0.8f);

                if (setActiveClip)
                    SetActiveClip(clipPlayer);
            }
            
            // Reached on every path that builds a clip, whether or not it was submitted.
            ClearRecordingValues();
  
            return clipPlayer;
        }
        /// <summary>
        /// Find all clip e based on whether exposureOptions is null.
        /// </summary>
        /// <param name="exposedEntityOptions">Exposure option. If null, return entities that are in scene layer </param>
        /// <returns>All animation clip entities in scene layer</returns>
        public IEnumerable<LiveActorClip> GetRecordableClips(ExposedEntityOptions exposedEntityOptions = null) {
            IEnumerable<LiveActorClip> liveClipsToKeep;
            
            // During a take, the list captured at StartRecording is returned itself, not a copy,
            // and exposedEntityOptions is ignored.
            if (IsRecording) {
                liveClipsToKeep = _clipsToRecordList;
            } else {
                // Creating separate collection for potential list modification. AnimationClip will remove itself after stopping live.
                List<LiveActorClip> clips;
                lock (playbacklock) {
                    // Copies the scene list under the lock, because a live clip can remove itself
                    // from the scene list once live input stops.
                    clips = animation.sceneLiveActorClips.ToList();
                }
                // The Where is lazy, so the filter runs when the caller enumerates it, over the
                // copied list and outside the lock. A clip is kept only if all its paired live
                // actions are live and its main target newton entity passes IsExposedEntity with
                // the given options.
                liveClipsToKeep = clips.Where(actor => actor.AreAllPairedLiveActionsLive() && actor.GetMainTargetNewton().entity.IsExposedEntity(exposedEntityOptions));
            }

            return liveClipsToKeep;
        }
        
        /// <summary>
        /// Gets the next clip index based by finding an empty index that isn't already in use
        /// </summary>
        public int GetNextAnimationClipIndex(string clipNamePrefix) {
            // Gathers the names of all scene animation clips, including groups, then looks for the
            // first free index for the prefix.
            string[] sceneClipsNames = new string[animation.sceneAnimationClips.Count];
            for (int i = 0; i < sceneClipsNames.Length; ++i) {
                sceneClipsNames[i] = animation.sceneAnimationClips[i].name;
            }
            return GetNextClipIndexInList(clipNamePrefix, sceneClipsNames);
        }

        /// <summary>
        /// Tries indices 1, 2, 3 and so on until GetNextClipName gives a name not in the list. For
        /// prefix "Clip" with names {"Clip", "Clip 2"}, it checks "Clip", then "Clip 2", then
        /// returns 3. An empty list returns 1. Names are compared exactly and are case-sensitive.
        /// </summary>
        internal static int GetNextClipIndexInList(string clipNamePrefix, string[] clipsNames) {
            int idx = 1;
            var baseName = GetNextClipName(clipNamePrefix, idx);
            while (Array.Find(clipsNames,e=>e==baseName) != null) {
                idx++;
                baseName = GetNextClipName(clipNamePrefix, idx);
            }
            return idx;
        }
        
        /// <summary>
        /// Index 1 gives the bare prefix; higher indices add a space and the number, so ("Clip", 3)
        /// gives "Clip 3".
        /// </summary>
        internal static string GetNextClipName(string clipNamePrefix, int index) => index > 1 ? $"{clipNamePrefix} {index.ToString()}" : $"{clipNamePrefix}";
        
        #region Notify clips is recorded
        /// <summary>
        /// Handlers run on a pool thread while the calling thread waits on resetEvent with no
        /// timeout. The method returns only after some handler sets the event passed in
        /// RecordingAssetsEventArg. With no handlers attached it returns at once.
        /// </summary>
        private void RaiseFinishRecording(IClipPlayer clip) {
            if (onFinishRecording == null) return;
            var resetEvent = new System.Threading.ManualResetEventSlim();
            System.Threading.Tasks.Task.Run(() => {
                onFinishRecording(this, new RecordingAssetsEventArg(clip, resetEvent, _recordingContext));
            });
            resetEvent.Wait(); // System.Threading.Timeout.Infinite
        }

        /// <summary>
        /// Raises onFinishRecording directly for a baked clip with a null reset event and a null
        /// context, so handlers must accept null for both.
        /// </summary>
        public void OnNewClipBaked(AnimationClip clip)
        {
            // Event fires on a thread from impl of IBaker to serialise,
            // call any blocking or unity api calls in onNewClipBaked with e.RunOnUnityMain(()=>{ ... })
            onFinishRecording?.Invoke(this, new RecordingAssetsEventArg(clip, null, null));
        }
        #endregion

        /// <summary>
        /// Adds the seconds since the previous call and returns true at most once per call, using
        /// up one UPDATE_DT step. An accumulation of 1.2 steps leaves 0.2 and returns true. An
        /// accumulation of 2.5 steps leaves 1.5, which is still more than a step, so it is reset to
        /// zero and the backlog is dropped.
        /// </summary>
        public bool IsTimeToUpdateWorld()
        {
            long currentTicks = Stopwatch.GetTimestamp();
            long deltaTicks = currentTicks - _lastUpdateTicks;
            _accumUpdateTime += deltaTicks / (float)Stopwatch.Frequency;
            _lastUpdateTicks = currentTicks;
            if (_accumUpdateTime > UPDATE_DT)
            {
                // Subtract time in increments of our delta so that we consume all the update time in this frame
                // and limit future catch-up frames if the app freezes for a few seconds.
                _accumUpdateTime -= UPDATE_DT;
                    
                // protect against update time getting too high
                if (_accumUpdateTime > UPDATE_DT)
                    _accumUpdateTime = 0; // reset time, frame has already taken very long
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fraction of an update step that has passed since updateTicks, capped at one step: half a
        /// step gives 0.5, and anything longer than a step gives 1.
        /// </summary>
        public float CalculateRenderFractionTime()
        {
            long currentTicks = Stopwatch.GetTimestamp();
            long deltaTicks = currentTicks - updateTicks;
            float renderTime = Math.Min(UPDATE_DT,deltaTicks / (float)Stopwatch.Frequency);
            return renderTime / UPDATE_DT;
        }

        /// <summary>
        /// Same stepping rule, but driven by the caller's frame delta instead of the stopwatch. It
        /// shares _accumUpdateTime with the overload above.
        /// </summary>
        public bool IsTimeToUpdateWorld(float deltaTimeSec) {
            _accumUpdateTime += deltaTimeSec;
            if (_accumUpdateTime > UPDATE_DT)
            {
                // Subtract time in increments of our delta so that we consume all the update time in this frame
                // and limit future catch-up frames if the app freezes for a few seconds.
                _accumUpdateTime -= UPDATE_DT;
                    
                // protect against update time getting too high
                if (_accumUpdateTime > UPDATE_DT)
                    _accumUpdateTime = 0; // reset time, frame has already taken very long
                return true;
            }

            return false;
        }

        /// <summary>
        /// One playback step under playbacklock. Pending hub frames and synced worlds are consumed
        /// here only when no clip is active and nothing is recording. RunningPipeline is raised
        /// around the time update and event firing, and the time is stored afterwards as
        /// lastPlaybackUpdateTime.
        /// </summary>
        public void PlaybackAtTime(TimeLong time) {
            lock (playbacklock) {
                StopWatchManager.instance.BeginStopwatch(PROCESSING_INPUT_TIME_STOPWATCH_KEY);
                if (activeClip == null && recorder == null) {
                    // When time is running (simulator moves around in time), 
                    // the actual device input frames are consumed by BaseLiveAction.UpdateInput* functions
                    ProcessPendingLiveHubFrames();
                    ProcessPendingLiveWorlds();
                }
                StopWatchManager.instance.EndStopwatch(PROCESSING_INPUT_TIME_STOPWATCH_KEY);

                ++RunningPipeline;
                UpdateTimeForPlayback(time);
                FireEvents(time);
                --RunningPipeline;

                lastPlaybackUpdateTime = time;
            }
        }
        
        /// <summary>
        /// Only components that implement IGizmoPassHandler draw. Each is told whether its entity
        /// is selectedEntity, and the lock keeps drawing from interleaving with playback.
        /// </summary>
        public void DrawGizmos(IEnumerable<EntityComponent> components, Entity selectedEntity)
        {
            lock (playbacklock)
            {
                foreach (var component in components)
                {
                    if (component is IGizmoPassHandler handler)
                    {
                        handler.OnGizmoDraw(component?.entity == selectedEntity);
                    }
                }
            }
        }
        
        /// <summary>
        /// Queries the scene for how many Newton monitors are currently in the Scene
        /// </summary>
        /// <returns>The number of Newton ' Monitors' currently in the scene</returns>
        public int GetNumberOfNewtons()
        {
            // Counts root entities rather than components. A root whose first NewtonComponent
            // found below it is not an unpaired live input ghost counts once, however many newtons
            // it holds.
            int count = 0;
            lock (playbacklock)
            {
                foreach (var RootEntity in RootEntities)
                {
                    NewtonComponent newtonComponent = RootEntity.GetComponentInChildren<NewtonComponent>();

                    if (newtonComponent != null && !newtonComponent.IsUnpairedLiveInputGhost())
                        count += 1;
                }
            }

            return count;
        }
        
        /// <summary>
        /// Queries the scene for a free space actor position closest to the anim group relative to the parent
        /// </summary>
        /// <returns>A world space position of a point in front of the anim group relative to the parent</returns>
        public Vector3 GetFreeNewtonPosition() {
            lock (playbacklock) {
                List<TransformComponent> entityTransforms = new List<TransformComponent>();
                foreach (var rootEntity in RootEntities) {
                    // A root is occupied if it has a newton and no ghost component, or if it has
                    // an imported character.
                    if (rootEntity.GetComponentInChildren<NewtonComponent>() != null && 
                        rootEntity.GetComponentInChildren<GhostComponent>() == null) {
                        entityTransforms.Add(rootEntity.transform);
                    } else if (rootEntity.GetComponentInChildren<ImportedCharacterComponent>() != null) {
                        entityTransforms.Add(rootEntity.transform);
                    }
                }
                // Probes along +X from the origin, one FREE_SPOT_SEARCH_STEP at a time, and
                // returns the first point more than half a step from every occupied transform.
                // With actors at (0,0,0) and (1,0,0), probes 0 and 1 are taken, and probe 2 is 1
                // away, so (2,0,0) is returned. A point exactly half a step away does not count as
                // free.
                if (entityTransforms.Count > 0) {
                    Vector3 offset = Vector3.Zero;
                    while (true) {
                        float dist = FREE_SPOT_SEARCH_STEP;
                        foreach (var transformComponent in entityTransforms) {
                            // Keeps the shortest distance, capped at one step, and stops scanning
                            // once it drops below half a step because the probe is already
                            // rejected.
                            float dSqr = Vector3.Distance(offset, transformComponent.position);
                            if (dSqr < dist) dist = dSqr;
                            if (dist < FREE_SPOT_SEARCH_STEP/2f) break;
                        }
                        if (dist>FREE_SPOT_SEARCH_STEP/2f) return offset;
                        offset.X += FREE_SPOT_SEARCH_STEP;
                    }
                }
                // With nothing occupied, the origin is free.
                return Vector3.Zero;
            }
        }
        
        public T GetSceneClip<T>(int index) {
            // Casts through object, so a wrong T fails only at run time with InvalidCastException.
            return (T)(object)animation.sceneAnimationClips[index];
        }

        public override void Dispose()
        {
            // Disposing during a take is only logged; the base disposal runs anyway and the
            // recorder field is not cleared.
            if (recorder != null) {
                _logger.Error("Unexpected disposing the world during recording!");
            }
            base.Dispose();
        }
        /// <summary>
        /// Each overload removes the object and then resolves dependencies across the whole world,
        /// so the remaining objects settle their references without it.
        /// </summary>
        public void RemoveAndResolveDependencies(AnimationClip clip) {
            Remove(clip);
            ResolveWorldDependencies();
        }
        
        public void RemoveAndResolveDependencies(LiveActorClip liveClip) {
            Remove(liveClip);
            ResolveWorldDependencies();
        }

        public void RemoveAndResolveDependencies(BaseLiveAction action) {
            Remove(action);
            ResolveWorldDependencies();
        }

        public void RemoveAndResolveDependencies(Entity entity) {
            Remove(entity);
            ResolveWorldDependencies();
        }

        public void RemoveAndResolveDependencies(ISceneElement sceneElement) {
            Remove(sceneElement);
            ResolveWorldDependencies();
        }
        
        /// <summary>
        /// Applies a newton tracker pose to whichever target currently owns the newton. Suit live
        /// actions get the pose in local space on the live newton's locomotion. Skeletal live
        /// actions get the world pose on the target's tracker. With no live clip but an active
        /// clip, coil pro glove layers receive it. A newton GUID that resolves to nothing is only
        /// logged.
        /// </summary>
        public void DoNewtonTrackerAttachment(Guid newtonGuid, HumanBodyBone boneAttached, Vector3 position, Quaternion rotation, 
            float timeout, float confidence, float levelConfidence)
        {
            NewtonComponent newtonComponent = this.GetComponentByID<NewtonComponent>(newtonGuid);
            if (newtonComponent == null)
            {
                _logger.Error("[World] newton tracker component is not found");
            }
            else if (TryGetLiveActorClip(newtonComponent, out LiveActorClip liveActorClip))
            {
                if (liveActorClip.liveBodyCaptureAction.action is SmartsuitProLiveAction sa && sa.GetLiveNewton() is NewtonComponent newton)
                {
                    // Converts the world pose into the space of the parent of the hip entity. If
                    // that parent sits unrotated at (0,1,0), a world position of (0,2,0) becomes
                    // local (0,1,0).
                    TransformComponent rootTransform = newtonComponent.humanoidComponent.hip.entity.parent.transform;
                    Vector3 localPosition = rootTransform.InverseTransformPoint(position);
                    Quaternion localRotation = Quaternion.Inverse(rootTransform.rotation) * rotation;
                    newton.locomotionComponent.SetTracker(boneAttached, localPosition, localRotation, timeout, confidence, levelConfidence);
                }
                else if (liveActorClip.liveBodyCaptureAction.action is SkeletalLiveAction skeletal)
                {
                    // The tracker is written only if the live target reference is valid and its
                    // entity has a TrackerComponent; otherwise the call has no effect.
                    if (skeletal.liveTargetReference.IsValid &&
                        skeletal.liveTargetReference.component.entity.TryGetComponent(out TrackerComponent tracker))
                    {
                        tracker.AttachmentBone = boneAttached;
                        tracker.Position = position;
                        tracker.Rotation = rotation;
                        tracker.IsDriven = true;
                    }
                }
            }
            else if (activeClip != null)
            {
                // For each clip that has a SmartglovesCoilProConstraint layer, the first such
                // layer's "Skeletal" target tracker is driven, always attached at Hips whatever
                // bone was passed in.
                foreach (var targetClip in activeClip.GetClips())
                {
                    if (targetClip.TryGetFirstLayerUsingConstraint<SmartglovesCoilProConstraint>(out BaseLayer layer))
                    {
                        var worldTracker = layer.GetAnimatableTarget("Skeletal");
                        if (worldTracker != null && 
                            worldTracker.TryGetTargetEntity(out Entity skeletalEntity) && 
                            skeletalEntity.TryGetComponent(out TrackerComponent skeletalTracker))
                        {
                            skeletalTracker.AttachmentBone = HumanBodyBone.Hips;
                            skeletalTracker.Position = position;
                            skeletalTracker.Rotation = rotation;
                            skeletalTracker.IsDriven = true;
                        }
                    }
                }
            }
        }
        
        public IEnumerable<ICharacterRepresentation> GetAvailableBoneMaps() {
            // Returns the list itself, so bone maps registered later also show up through an
            // earlier result.
            return _registeredBoneMaps;
        }
        
        public void RegisterBoneMap(ICharacterRepresentation map) {
            _registeredBoneMaps.Add(map);
        }
        
        public int GetNumberOfRecorderJobs() {
            // Zero when no take is running.
            if (recorder != null) return recorder.GetJobsCount();
            else return 0;
        }
        
        /// <summary>
        /// GUID wrappers that let serialized change values refer to objects. ConvertAnyGuids
        /// replaces each one with the component, entity, action or clip player it names, and Key 0
        /// makes the GUID the only MessagePack field.
        /// </summary>
        [MessagePackObject]
        public struct ComponentGuid {
            [Key(0)]
            public Guid guid;
            public ComponentGuid(Guid guid) {
                this.guid = guid;
            }
        }
        
        [MessagePackObject]
        public struct EntityGuid {
            [Key(0)]
            public Guid guid;
            public EntityGuid(Guid guid) {
                this.guid = guid;
            }
        }
        
        [MessagePackObject]
        public struct ActionGuid {
            [Key(0)]
            public Guid guid;
            public ActionGuid(Guid guid) {
                this.guid = guid;
            }
        }
        
        [MessagePackObject]
        public struct ClipPlayerGuid {
            [Key(0)]
            public Guid guid;
            public ClipPlayerGuid(Guid guid) {
                this.guid = guid;
            }
        }

        #region Input synchronization

        public override bool TrySyncLiveInputWorld(IWorldOfEntities otherWorld) {
            // Only queues the incoming world. Its first root must carry a BaseLiveInputComponent;
            // otherwise it is reported empty and rejected.
            liveDataStatistics?.ReportReceivedPacket(1);
            var otherBaseWorld = otherWorld as World;
            if (otherBaseWorld.RootEntities.Count == 0) {
                liveDataStatistics?.ReportEmpty(otherBaseWorld.inputProductID, otherBaseWorld.liveInputWorldTime);
                return false;
            }

            // Only the first root and the first live input component below it are read. That
            // component's DeviceID keys the pending entry and is stamped on the received world for
            // later statistics.
            var otherRootEntity = otherBaseWorld.RootEntities[0];
            var otherLiveInputComponent = otherRootEntity.GetComponentInChildren<BaseLiveInputComponent>();
            if (otherLiveInputComponent == null)
            {
                liveDataStatistics?.ReportEmpty(otherBaseWorld.inputProductID, otherBaseWorld.liveInputWorldTime);
                return false;
            }

            var otherWorldDeviceID = otherLiveInputComponent.DeviceID;
            otherBaseWorld.inputDeviceID = otherWorldDeviceID;

            // A newer world replaces any unprocessed one from the same device, so intermediate
            // worlds are never applied.
            if (inputLatestLiveWorlds.ContainsKey(otherWorldDeviceID)) {
                inputLatestLiveWorlds[otherWorldDeviceID] = otherBaseWorld;
            } else {
                inputLatestLiveWorlds.TryAdd(otherWorldDeviceID, otherBaseWorld);
            }
            
            // True means queued, not yet applied; ProcessPendingLiveWorlds applies it during
            // playback.
            return true;
        }

        /// <summary>
        /// Update itself from input world that was synchronized.
        /// </summary>
        private void SyncLiveInputWorldUpdate(WorldBase otherWorld) {
            // Applies one pending world. The merge happens only when the target live action is a
            // GenericLiveAction whose syncing is complete; otherwise it is reported as incomplete.
            // When the action was created during this call, CallSyncInit runs after the merge.
            if (otherWorld.Entities.Count == 0) {
                liveDataStatistics?.ReportEmpty(otherWorld.inputProductID, otherWorld.liveInputWorldTime);
                return;
            }

            Entity entityToSync = null;
            BaseLiveAction liveActionToSyncFrom = null;
            bool firstSync = GetLiveInputWorldData(otherWorld, ref entityToSync, ref liveActionToSyncFrom);
            if (!(liveActionToSyncFrom is GenericLiveAction liveAction) ||
                !liveActionToSyncFrom.IsSyncingComplete()) {
                liveDataStatistics?.ReportSyncIncomplete(otherWorld.inputProductID, otherWorld.inputDeviceID,
                    otherWorld.liveInputWorldTime);
                return;
            }

            liveAction.MergeInputWorld((World)otherWorld, entityToSync);
            if (firstSync) {
                CallSyncInit(entityToSync, liveActionToSyncFrom);
                liveDataStatistics?.ReportInitialization(otherWorld.inputProductID, otherWorld.inputDeviceID,
                    otherWorld.liveInputWorldTime, TimeLong.zero);
            }
        }

        /// <summary>
        /// Retrieves the entity and live action that live input world should be synchronized with.
        /// </summary>
        bool GetLiveInputWorldData(IWorldOfEntities otherWorld, ref Entity syncedRootEntity,
            ref BaseLiveAction liveAction) {
            // Returns true only when a new GenericLiveAction is created here; the caller uses that
            // to run first-time sync initialization.
            bool wasCreated = false;
            var otherID = otherWorld.Entities[0].GetComponentInChildren<BaseLiveInputComponent>()
                .DeviceID;
            // Fast match: a local entity with the same name as the first input entity and the same
            // device ID below it.
            syncedRootEntity = Indexer.Entities.FirstOrDefault(
                e => e.name == otherWorld.Entities[0].name &&
                     e.GetComponentInChildren<BaseLiveInputComponent>().DeviceID == otherID);
            liveAction = null;
            // If root entity is not found, do a slower match.
            if (syncedRootEntity == null) {
                // Slow match: mirrors the input hierarchy into a fresh world. When this also
                // fails, liveAction stays null and the caller reports incomplete sync.
                syncedRootEntity = MatchLiveHierarchy(otherWorld);
                if (syncedRootEntity == null) {
                    _logger.Warning("Synced Root Entity " + otherWorld.Entities[0].name + " is not found!");
                    return false;
                }
            }

            // Makes sure the target has the components a live action needs before looking one up.
            var animComponent = syncedRootEntity.AddComponentIfNotExist<AnimatableComponent>();
            syncedRootEntity.AddComponentIfNotExist<LiveInputComponent>();
            
            // Reuses the live action already driving this animatable. Otherwise it creates a
            // GenericLiveAction named after the entity and targeting the animatable.
            liveAction = animation.FindLiveActionFor(animComponent);
            if (liveAction == null) {
                liveAction = new GenericLiveAction(syncedRootEntity.name);
                liveAction.liveTargetReference.component = animComponent;
                wasCreated = true;
            }

            return wasCreated;

        }

        Entity MatchLiveHierarchy(IWorldOfEntities otherWorld) {
            World w1 = (World)otherWorld;
            // Builds a mirror of the input's first root in a new World, using the same names,
            // GUIDs and component types. Values are then copied into the components that implement
            // IInputSyncable, and the mirror's first root is returned.
            World newWorld = new World();
            // Extra roots are only warned about; only the first is mirrored.
            if (w1.RootEntities.Count > 1) {
                _logger.Warning("Live input world must only contain a single root");
            }

            Entity w1Root = w1.RootEntities[0];
            Entity w2Root = newWorld.GetEntityByID(w1Root.guid);
            if (w2Root != null) {
                // Entities whose GUID already exists in the mirror are skipped; the rest are added
                // as roots and reattached to their parent when it is present.
                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(w1Root)) {
                    // There is an entity with given guid. Maybe it is a new entity from updated hierarchy?
                    Entity otherEntity = newWorld.GetEntityByID(entity.guid);
                    if (otherEntity != null) {
                        continue;
                    }

                    var wEntity = new Entity(entity.name, entity.guid);
                    newWorld.AddEntityAsRoot(wEntity);
                    var parent = newWorld.GetEntityByID(entity.parent.guid);
                    if (parent != null) {
                        wEntity.SetParent(parent, false);
                    }

                    foreach (var component in entity.components) {
                        wEntity.AddComponent(component.GetType(), component.guid);
                    }
                }
            }
            else {
                // A parent is found only if it was added earlier in the enumeration; otherwise the
                // entity stays a root of the mirror.
                foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(w1Root)) {
                    var wEntity = new Entity(entity.name, entity.guid);
                    newWorld.AddEntityAsRoot(wEntity);
                    if (entity.parent != null) {
                        var parent = newWorld.GetEntityByID(entity.parent.guid);
                        if (parent != null) {
                            wEntity.SetParent(parent, false);
                        }
                    }

                    foreach (var component in entity.components) {
                        wEntity.AddComponent(component.GetType(), component.guid);
                    }
                }
            }

            // Copy values
            foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(w1Root)) {
                // Only components whose counterpart implements IInputSyncable take values; the
                // others keep their defaults.
                foreach (var component in entity.components) {
                    var destComponent = newWorld.GetComponentByID(component.guid);
                    if (destComponent is IInputSyncable syncable) {
                        syncable.Copy(component);
                    }
                }
            }

            return newWorld.RootEntities[0];
        }

        #region Live input frames

        /// <summary>
        /// Checks if given producer already exists. If not, registers a fram buffer for given deviceID
        /// and plugin creator.
        /// </summary>
        /// <param name="pluginID">Product ID of the plugin that creates frames.</param>
        /// <param name="deviceID">Unique device ID that is filled into live action and buffered.</param>
        /// <typeparam name="T">Buffer type.</typeparam>
        public T RegisterHubFrameBuffer<T>(int pluginID, string deviceID) where T : LiveInputFrameBuffer, new() {
            // Returns null for a null device ID, or when the ID already has a buffer of a
            // different type. An existing buffer of the right type is returned as it is, keeping
            // its original plugin ID.
            if (deviceID == null)
                return null;

            if (!liveInputFrameBuffers.ContainsKey(deviceID)) {
                var received = new T {pluginID = pluginID, deviceID = deviceID};
                liveInputFrameBuffers.TryAdd(deviceID, received);
                return received;
            }
            else {
                var received = liveInputFrameBuffers[deviceID];
                if (received is T checkedReceiver)
                    return checkedReceiver;
            }

            return null;
        }

        public bool TrySyncLiveInputHubFrame(ref SensorHubFrame sensorHubFrame) {
            // Every packet is counted as received before validation, so empty or rejected packets
            // show up in the statistics too.
            liveDataStatistics?.ReportReceivedPacket(1);
            var userProductID = sensorHubFrame.UserProductID;
            if (string.IsNullOrEmpty(userProductID)) {
                liveDataStatistics?.ReportEmpty(sensorHubFrame.productID, sensorHubFrame.TimeStamp);
                return false;
            }

            // Suit frames and other hub frames go to different buffer types, so one device ID
            // cannot be used for both kinds.
            if (sensorHubFrame.isSmartsuit) {
                var receiver = RegisterHubFrameBuffer<SmartsuitProFrameBuffer>(
                    SMARTSUIT_PRO_PLUGIN_ID, userProductID);
                if (receiver == null) {
                    liveDataStatistics?.ReportEmpty(SMARTSUIT_PRO_PLUGIN_ID, sensorHubFrame.TimeStamp);
                    return false;
                }

                // Passes the frame into the buffer. A timestamp rewind the buffer detects is
                // reported, then the buffered data is offered to the live action for this device.
                receiver.SetDeserializedFrameExchange(ref sensorHubFrame);
                if (receiver.hasRewindTriggered) {
                    liveDataStatistics?.ReportTimestampRewind(SMARTSUIT_PRO_PLUGIN_ID,
                        receiver.deviceID, receiver.lastRewindTimestamp);
                }

                SyncBufferedLiveInputKey(userProductID, receiver);
            } else {
                var receiver =
                    RegisterHubFrameBuffer<SmartglovesFrameBuffer>(SMARTGLOVES_PLUGIN_ID,
                        userProductID);
                if (receiver == null) {
                    liveDataStatistics?.ReportEmpty(SMARTGLOVES_PLUGIN_ID,
                        sensorHubFrame.TimeStamp);
                    return false;
                }

                receiver.SetDeserializedFrameExchange(ref sensorHubFrame);
                if (receiver.hasRewindTriggered) {
                    liveDataStatistics?.ReportTimestampRewind(SMARTGLOVES_PLUGIN_ID,
                        receiver.deviceID, receiver.lastRewindTimestamp);
                }

                SyncBufferedLiveInputKey(userProductID, receiver);
            }

            return true;
        }

        public bool TrySyncLiveInputFaceCaptureFrame(ref FaceFrame faceFrame) {
            liveDataStatistics?.ReportReceivedPacket(1);
            var userProductID = faceFrame.UserProductID;
            if (string.IsNullOrEmpty(userProductID)) {
                liveDataStatistics?.ReportEmpty(FACE_CAPTURE_PLUGIN_ID, faceFrame.TimeStamp);
                return false;
            }

            // Same flow as hub frames, with a face capture buffer for the device.
            var receiver =
                RegisterHubFrameBuffer<FaceCaptureFrameBuffer>(FACE_CAPTURE_PLUGIN_ID, userProductID);
            if (receiver == null) {
                liveDataStatistics?.ReportEmpty(FACE_CAPTURE_PLUGIN_ID, faceFrame.TimeStamp);
                return false;
            }

            receiver.SetDeserializedFrameExchange(ref faceFrame);
            if (receiver.hasRewindTriggered) {
                liveDataStatistics?.ReportTimestampRewind(FACE_CAPTURE_PLUGIN_ID,
                    receiver.deviceID, receiver.lastRewindTimestamp);
            }

            SyncBufferedLiveInputKey(userProductID, receiver);
            return true;
        }

        /// <summary>
        /// Offers the buffer only to the first scene live action whose DeviceID matches. If a take
        /// is running and that action accepted the data, a recorder job is queued for the device
        /// unless skipRecorder is set.
        /// </summary>
        public void SyncBufferedLiveInputKey(string deviceKey, LiveInputFrameBuffer liveInputFrameBuffer, bool skipRecorder = false) {
            bool inputWasSynced = false;
            int numLiveActions = animation.sceneLiveActions.Count;
            for (int i = 0; i < numLiveActions; ++i) {
                var liveAction = animation.sceneLiveActions[i];
                if (liveAction != null && liveAction.DeviceID == deviceKey) {
                    inputWasSynced = liveAction.InputDataReceived(liveInputFrameBuffer);
                    break;
                }
            }
            if (recorder != null & inputWasSynced && !skipRecorder) {
                recorder.AddJob(deviceKey);
            }
        }

        /// <summary>
        /// Checks if any active device has pending frames. If that's the case, updates the actors onto their
        /// live position.
        /// </summary>
        protected void ProcessPendingLiveHubFrames() {
            // During a take, frames stay in the buffers and the recorder handles them in bulk.
            if (recorder != null) return; // skip process when recording game, later frames will be processed in bulk

            // Snapshot of the dictionary, so buffers added by input threads during the loop do not
            // affect it.
            var allKeys = liveInputFrameBuffers.ToArray();
            if (allKeys.Length == 0)
                return;

            Entity rootEntity;
            for (int i = 0; i < allKeys.Length; ++i) {
                if (!allKeys[i].Value.IsDataReady()) {
                    continue;
                }
                var action = GetLiveActionByDeviceID(allKeys[i].Key);
                // Uses the entity the live action is already synced to. If no action exists yet,
                // the buffer creates a new live input root.
                rootEntity = action?.GetSyncedLiveEntity() ?? allKeys[i].Value.CreateLiveInputRoot();
                // Skips actions that run their own solver, and frames no newer than the last
                // hardware timestamp applied. A frame stamped 100 after 100 was applied is
                // skipped; 101 is processed.
                if (action != null && (action.hasOwnSolver ||
                                       allKeys[i].Value.GetLatestHistoryFrame().TimeStamp <= action.LastHardwareTimestamp))
                {
                    continue;
                }
                UpdateInputSyncedEntitiesFromLatestLiveFrame(allKeys[i].Value, rootEntity, ref action);
            }
        }

        protected void ProcessPendingLiveWorlds() {
            // Nothing has arrived since start, so there is nothing to compare.
            if (inputLatestLiveWorlds.Count == 0) {
                return;
            }

            List<WorldBase> worldsToProcess = new List<WorldBase>();
            foreach (var kvp in inputLatestLiveWorlds) {
                // A world is applied only if its time is newer than the last one handled for its
                // device. With 10 stored, a world at 10 is reported as duplicated and one at 12 is
                // applied, and the stored time becomes 12. Pending worlds are not removed, so the
                // same world is seen again at each update until a newer one replaces it.
                bool exists = inputLatestTimeStamps.TryGetValue(kvp.Key, out TimeLong latest);
                if (!exists || latest < kvp.Value.liveInputWorldTime) {
                    worldsToProcess.Add(kvp.Value);
                } else {
                    liveDataStatistics?.ReportDuplicated(kvp.Value.inputProductID, kvp.Value.inputDeviceID,
                        kvp.Value.liveInputWorldTime);
                }

                if (!exists)
                    inputLatestTimeStamps.TryAdd(kvp.Key, kvp.Value.liveInputWorldTime);
                else
                    inputLatestTimeStamps[kvp.Key] = kvp.Value.liveInputWorldTime;
            }

            foreach (var liveWorld in worldsToProcess) {
                SyncLiveInputWorldUpdate(liveWorld);
            }
        }
        
        /// <summary>
        /// Called to update synchronized entities for local playback. Creates local component if it doesn't exist.
        /// </summary>
        public bool UpdateInputSyncedEntitiesFromLatestLiveFrame(LiveInputFrameBuffer buffer, Entity rootEntity, ref BaseLiveAction liveAction) {
            // Returns false, reporting incomplete sync, when no action could be found or created,
            // when syncing is unfinished on the action or the entity, or when the action blocks
            // input solving. A newly created action is initialized once, and the latest frame is
            // applied only to actions without their own solver.
            bool wasInitialized = GetLiveInputSyncedEntitiesFromLatestLiveFrame(buffer, rootEntity, ref liveAction);
            if (liveAction == null || !liveAction.IsSyncingComplete() || !rootEntity.IsSyncingComplete() || liveAction.shouldBlockInputSolveProcessing) {
                liveDataStatistics?.ReportSyncIncomplete(buffer.pluginID, buffer.deviceID, buffer.GetLatestHistoryFrame().TimeStamp);
                return false;
            }

            if (wasInitialized) {
                CallSyncInit(rootEntity, liveAction);
                liveDataStatistics?.ReportInitialization(buffer.pluginID, buffer.deviceID, buffer.GetLatestHistoryFrame().TimeStamp, TimeLong.zero);
            }

            if (!liveAction.hasOwnSolver) {
                liveAction.OnUpdateFromLatestLiveFrame();
            }

            return true;
        }

        /// <summary>
        /// Only get entities without doing a complete parent tree update.
        /// </summary>
        private bool GetLiveInputSyncedEntitiesFromLatestLiveFrame(LiveInputFrameBuffer buffer, Entity rootEntity,
            ref BaseLiveAction liveAction) {
            // Returns whether a live action was created during this call. Returns false with
            // liveAction set to null when the buffer cannot update the root's live input component
            // or the root has none.
            bool wasInitialized = false;
            TimeLong hardwareLatestTimeStamp = buffer.GetLatestHistoryFrame().TimeStamp;
            // Trigger component update on new data
            if (!buffer.UpdateLiveInputComponentAndFrame(rootEntity)) {
                liveDataStatistics?.ReportEmpty(buffer.pluginID, hardwareLatestTimeStamp);
                liveAction = null;
                return false;
            }

            var newLiveInputComponent = rootEntity.GetComponentWithInterface<BaseLiveInputComponent>();
            if (newLiveInputComponent == null) {
                liveDataStatistics?.ReportEmpty(buffer.pluginID, hardwareLatestTimeStamp);
                liveAction = null;
                return false;
            }

            rootEntity.AddComponentIfNotExist<LiveInputComponent>();
            if (liveAction == null) {
                // The live input component creates the action that matches its device type. A null
                // result leaves liveAction null, and the caller then reports incomplete sync.
                liveAction = newLiveInputComponent.CreateNewLiveAction(buffer);
                if (liveAction == null) {
                    liveDataStatistics?.ReportEmpty(buffer.pluginID, hardwareLatestTimeStamp);
                    return false;
                }

                // System time is stamped only for a newly created action. For an existing one, the
                // aligned stamp below copies its earlier value.
                liveAction.LastSystemTimestamp = Stopwatch.GetTimestamp();
                wasInitialized = true;
            }

            liveAction.LastSystemAlignedStamp = liveAction.LastSystemTimestamp;
            // Records the hardware time just applied; ProcessPendingLiveHubFrames compares later
            // frames against it to skip stale ones.
            liveAction.LastHardwareTimestamp = hardwareLatestTimeStamp;

            if (buffer is TypedLiveInputFrameBuffer<SensorHubFrame> sensorBuffer)
                liveAction.inputProcessRate.SetTargetValueRate(((SensorHubFrame)sensorBuffer.GetLatestHistoryFrame())
                    .TargetRate); // TargetRate used only for interpolation

            // Update live coilpro for hierarchy
            UpdateCoilProFromLiveInput(newLiveInputComponent, liveAction, true);

            return wasInitialized;
        }
        #endregion
        #endregion
        
        #region Property change
        /// <summary>
        /// Replaces each GUID wrapper in place with the object it names and returns the same array;
        /// other values pass through unchanged.
        /// </summary>
        private object[] ConvertAnyGuids(object[] objects)
        {
            for (int i = 0; i < objects.Length; ++i) {
                var objRaw = objects[i];
                switch (objRaw) {
                    case ComponentGuid componentGuid: objects[i] = GetComponentByID(componentGuid.guid); break;
                    case EntityGuid entityGuid: objects[i] = GetEntityByID(entityGuid.guid); break;
                    case ActionGuid actionGuid: objects[i] = GetActionById(actionGuid.guid); break;
                    case ClipPlayerGuid playerGuid: objects[i] = GetClipPlayerByID(playerGuid.guid); break;
                }
            }
            return objects;
        }

        /// <summary>
        /// Dispatches on the change kind. Exposed details are addressed by a GUID in the path,
        /// while kind None goes through synchronized member path segments.
        /// </summary>
        public bool ApplyChange(SerializedPropertyChange propertyChange)
        {
            var path = propertyChange.path;
            switch (propertyChange.GetChangeType())
            {
                case PropertyChangeObjectType.EntityComponentProperty: return ApplyExposedEntityComponentChange(path, propertyChange.ReadValues());
                case PropertyChangeObjectType.ActionProperty: return ApplyExposedActionChange(path, propertyChange.ReadValues());
                case PropertyChangeObjectType.TakeProperty: return ApplyExposedClipChange(path, propertyChange.ReadValues());
                case PropertyChangeObjectType.ClipGroup: return ApplyExposedClipGroupChange(path, propertyChange.ReadValues());
                case PropertyChangeObjectType.None:
                    {
                        var syncableSegment = GetSynchronizedMemberPathSegment(path, out var memberName);
                        return ApplySyncableChange(syncableSegment, propertyChange, memberName);
                    }
                default:
                    _logger.Error($"World.ApplyChange: unknown PropertyChangeObjectType '{propertyChange.GetChangeType()}'");
                    return false;
            }
        }

        public bool ApplySyncableChange(ISynchronizedMemberPathSegment currentSynchronizedMemberPathSegment,
            SerializedPropertyChange propertyChange, string memberName)
        {
            try
            {
                // A property gets only the first value after GUID conversion. A method runs with
                // no arguments when the change carries none, and with all converted values
                // otherwise.
                if (SynchronizationFactory.FindProperty(currentSynchronizedMemberPathSegment, memberName, out SynchronizationProperty property))
                {
                    object[] values = ConvertAnyGuids(propertyChange.ReadValues());
                    property.SetValue(values[0]);
                }
                else if (SynchronizationFactory.FindMethod(currentSynchronizedMemberPathSegment, memberName, out SynchronizationMethod method))
                {
                    if (propertyChange.serializedProperties.Count == 0)
                    {
                        method.Execute();
                    }
                    else
                    {
                        method.Execute(ConvertAnyGuids(propertyChange.ReadValues()));
                    }
                }

                // Also returns true when the member matches neither a property nor a method; only
                // an exception gives false.
                return true;
            }
            catch (Exception exception)
            {
                _logger.Error($"World.ApplySyncableChange({currentSynchronizedMemberPathSegment}, {propertyChange?.path ?? "<NULL>"}, {memberName})[B] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
                return false;
            }
        }

        private bool ApplyExposedEntityComponentChange(string path, object[] values)
        {
            try
            {
                Guid guid = GetGuidFromMessagePath(path);
                var component = GetComponentByID(guid);
                // The component is looked up by the GUID in the path, and the rest of the path
                // selects the exposed detail on it.
                return ApplyExposedChange(trimmedPath => ExposedPropertyFactory.GetProperty<BaseExposedDetail>(component, this, trimmedPath), path, values);
            }
            catch (Exception exception)
            {
                _logger.Error($"World.ApplyExposedEntityComponentChange({path})[A] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
                return false;
            }
        }

        private bool ApplyExposedActionChange(string path, object[] values)
        {
            try
            {
                Guid guid = GetGuidFromMessagePath(path);
                var action = GetLiveActionByID(guid);
                return ApplyExposedChange(trimmedPath => ExposedPropertyFactory.GetProperty<BaseExposedDetail>(action, this, trimmedPath), path, values);
            }
            catch (Exception exception)
            {
                _logger.Error($"World.ApplyExposedActionChange({path})[A] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
                return false;
            }
        }

        private bool ApplyExposedClipChange(string path, object[] values)
        {
            try
            {
                Guid guid = GetGuidFromMessagePath(path);
                // Searches animation clips first and falls back to live clips with the same GUID.
                BaseClip clip = GetAnimationClipByID(guid);
                if (clip == null) {
                    clip = GetLiveClipByID(guid);
                }
                return ApplyExposedChange(trimmedPath => ExposedPropertyFactory.GetProperty<BaseExposedDetail>(clip, this, trimmedPath), path, values);
            }
            catch (Exception exception)
            {
                _logger.Error($"World.ApplyExposedTakeChange({path})[A] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
                return false;
            }
        }

        private bool ApplyExposedClipGroupChange(string path, object[] values)
        {
            try
            {
                Guid guid = GetGuidFromMessagePath(path);
                var clipGroup = GetClipGroupByID(guid);
                return ApplyExposedChange(trimmedPath => ExposedPropertyFactory.GetProperty<BaseExposedDetail>(clipGroup, this, trimmedPath), path, values);
            }
            catch (Exception exception)
            {
                _logger.Error($"World.ApplyExposedTakeChange({path})[A] exception: \n{exception}\n{exception.Message}\n{exception.InnerException}");
                return false;
            }
        }

        /// <summary>
        /// Takes the text between the first and second path separators. With "/" as the separator,
        /// "Entity/&lt;guid&gt;/Prop" yields the GUID text.
        /// </summary>
        private Guid GetGuidFromMessagePath(string path)
        {
            int indexOfFirstPathSeparator = path.IndexOf(SerializedPropertyChange.PathSeparatorChar);
            int indexOfSecondPathSeparator = path.IndexOf(SerializedPropertyChange.PathSeparatorChar, indexOfFirstPathSeparator + 1);
            string guidInBase32String = path.Substring(indexOfFirstPathSeparator + 1,
                indexOfSecondPathSeparator - (indexOfFirstPathSeparator + 1));
            return new Guid(guidInBase32String);
        }

        private bool ApplyExposedChange(Func<string, BaseExposedDetail> func, string path, object[] value)
        {
            // Separate command part if present
            string[] splitPath = path.Split('#');
            // Only the part before '#' is a path. The part after it names a list command.
            string trimmedPath = splitPath[0];
            
            // /Entity/e6062bd1-f673-43b4-a870-2aad4a83d625/DressTrousers_01 (Instance 0)/m_Clips[0]/
            int indexOfFirstPathSeparator = trimmedPath.IndexOf(SerializedPropertyChange.PathSeparatorChar);
            int indexOfSecondPathSeparator = trimmedPath.IndexOf(SerializedPropertyChange.PathSeparatorChar, indexOfFirstPathSeparator + 1);
            // Drops the kind and GUID segments: with "/" as the separator,
            // "Entity/<guid>/m_Clips#Add" leaves "m_Clips" as the path and "#Add" as the command.
            trimmedPath = trimmedPath.Substring(indexOfSecondPathSeparator + 1);

            string subCommand = splitPath.Length > 1 ? $"#{splitPath[1]}" : null;
            BaseExposedDetail item = func.Invoke(trimmedPath);
            if (item == null)
            {
                _logger.Error(
                    $"World.ApplyExposedChange: Unable to find matching property for given path:{path}:{trimmedPath}:{value.Length}");
                return false;
            }

            return ApplyExposedChange(item, subCommand, value);
        }

        /// <summary>
        /// With no command, the first value is set directly. List commands apply only to
        /// ExposedEventListContainer: #Add takes the instance, #RemoveAt an index, #InsertAt an
        /// index then the instance, and #Move two indices. Any other combination logs a warning and
        /// returns false.
        /// </summary>
        private bool ApplyExposedChange(BaseExposedDetail item, string command, object[] value)
        {
            if (command == null)
            {
                // A layer arriving in a change is bound to this world by Deserialize before it is
                // stored.
                if (value[0] is BaseLayer layer)
                {
                    layer.Deserialize(this);
                }

                item.SetValue(value[0]);
                return true;
            }

            if (item is ExposedEventListContainer listContainer && command == "#Add")
            {
                if (value[0] is BaseLayer layer)
                {
                    layer.Deserialize(this);
                }

                listContainer.AddInstance(value[0]);
                return true;
            }

            if (item is ExposedEventListContainer listContainer1 && command == "#RemoveAt")
            {
                listContainer1.RemoveInstanceAt((int)value[0]);
                return true;
            }

            if (item is ExposedEventListContainer listContainer2 && command == "#InsertAt")
            {
                if (value[1] is BaseLayer layer)
                {
                    layer.Deserialize(this);
                }

                listContainer2.InsertInstanceAt((int)value[0], value[1]);
                return true;
            }

            if (item is ExposedEventListContainer listContainer3 && command == "#Move")
            {
                listContainer3.Move((int)value[0], (int)value[1]);
                return true;
            }

            _logger.Warning(
                $"World.ApplyExposedChange: Unable to find matching property for given change:{item?.ToString() ?? "<null>"}:{command}:{value.Length}");
            return false;
        }
        #endregion
        
        /// <summary>
        /// Splits the path into its kind, its GUID, intermediate segments and a final member name.
        /// For "Entity/&lt;guid&gt;/Child/Value", it starts at the entity, steps into the member
        /// whose PathSegment is "Child", and returns "Value" as memberName. An unknown kind or an
        /// unresolved root returns null with a null member name.
        /// </summary>
        public ISynchronizedMemberPathSegment GetSynchronizedMemberPathSegment(string path, out string memberName)
        {
            string[] splitPath = path.Split(SerializedPropertyChange.PathSeparatorChar);
            ISynchronizedMemberPathSegment currentSegment = null;
            if (splitPath[0].Equals("Entity")) {
                currentSegment = GetEntityByID(new Guid(splitPath[1]));
            } else if (splitPath[0].Equals("Action")) {
                currentSegment = GetLiveActionByID(new Guid(splitPath[1]));
            } else if (splitPath[0].Equals("ClipAction")) {
                // Layer representing object that is using action.
                // If the action with given GUID is referred to by multiple layers, it's only representation needed.
                Guid searchForActionId = new Guid(splitPath[1]);
                // Returns the first layer action with the GUID, searching single clips, then the
                // clips inside groups, then live actor clips.
                foreach (var clip in animation.sceneAnimationClips) {
                    if (clip is AnimationClip singleClip) {
                        foreach (BaseLayer layer in singleClip.GetLayers()) {
                            if (layer.action.guid == searchForActionId) {
                                currentSegment = layer.action;
                                break;
                            }
                        }
                    } else if (clip is ClipGroup group) {
                        foreach (var sc in group.GetClips()) {
                            foreach (BaseLayer layer in sc.GetLayers()) {
                                if (layer.action.guid == searchForActionId) {
                                    currentSegment = layer.action;
                                    break;
                                }
                            }
                            if (currentSegment != null) {
                                break;
                            }
                        }
                    }
                    if (currentSegment != null) {
                        break;
                    }
                }
                if (currentSegment == null) {
                    foreach (var clip in animation.sceneLiveActorClips) {
                        foreach (BaseLayer layer in clip.GetLayers()) {
                            if (layer.action.guid == searchForActionId) {
                                currentSegment = layer.action;
                                break;
                            }
                        }
                        if (currentSegment != null) {
                            break;
                        }
                    }
                }

                if (currentSegment == null) {
                    _logger.Error(
                        $"[Entities|World.PropertyChange] GetSynchronizedMemberPathSegment: unable to action with given guid in scene clips '{path}':'{searchForActionId}'.");
                }
            } else if (splitPath[0].Equals("BaseClip")) {
                Guid searchForGuid = new Guid(splitPath[1]);
                // Tries clip players first, then live clips with the same GUID.
                currentSegment = (BaseClip)GetClipPlayerByID(searchForGuid);
                if (currentSegment == null)
                    currentSegment = GetLiveClipByID(searchForGuid);
            } else if (splitPath[0].Equals("ClipGroup")) {
                currentSegment = GetClipGroupByID(new Guid(splitPath[1]));
            }

            if (currentSegment == null)
            {
                memberName = null;
                return null;
            }
            
            // Walks only the intermediate segments. With just kind, GUID and member, the loop does
            // not run and the member belongs to the root object.
            for (int i = 2; i < splitPath.Length - 1; ++i) {
                var members =
                    ReflectionHelper.GetAllMembersOfAttribute(currentSegment.GetType(),
                        typeof(PathContainerAttribute), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                ISynchronizedMemberPathSegment nextSegment = null;
                foreach (var memberInfo in members) {
                    var memberValue = ReflectionHelper.GetValue(memberInfo, currentSegment);
                    // Collection members are searched item by item for a matching PathSegment. A
                    // single member is cast straight to ISynchronizedMemberPathSegment.
                    if (ReflectionHelper.IsCollection(memberValue.GetType())) {
                        foreach (var next in (IEnumerable)memberValue) {
                            if (next is ISynchronizedMemberPathSegment segment) {
                                if (segment.PathSegment.Equals(splitPath[i])) {
                                    nextSegment = segment;
                                    break;
                                }
                            }
                        }
                    } else {
                        if (((ISynchronizedMemberPathSegment) memberValue).PathSegment.Equals(splitPath[i])) {
                            nextSegment =(ISynchronizedMemberPathSegment) memberValue;
                        }
                    }

                    if (nextSegment != null) {
                        break;
                    }
                }

                // When no PathContainer member matches the segment, this throws. The
                // callers catch the exception and log it.
                if (nextSegment == null) {
                    throw new NullReferenceException($"Segment failed to resolve into anything '{splitPath[i]}'");
                }

                currentSegment = nextSegment;
            }

            // The last part of the path is the member to set or call on the resolved segment.
            memberName = splitPath.Last();
            return currentSegment;
        }
    }
}
