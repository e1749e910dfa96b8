/*
 * Defines an abstract clip that can be serialized with MessagePack. The clip holds an ordered list
 * of animation layers, a play range and a main-target component reference, and it pushes that
 * target down to its layers. The add, insert and remove methods can append command pairs to
 * caller-supplied redo and undo lists. Each pair is a property path with an operation suffix,
 * followed by an argument array. After loading, ResolveDependencies and Deserialize re-link
 * references against a world, and Deserialize drops layers whose own loading throws
 * ArgumentException. Playback flattens every layer's animatables into one array with per-layer
 * counts, then runs several passes over the layers in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Abstractions.Generics;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using Entities.Synchronization;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using JetBrains.Annotations;
using MessagePack;
using Serilog;

namespace Entities.Animation
{
    [MessagePackObject]
    [Union(0, typeof(LiveActorClip))]
    [Union(1, typeof(MotionClip))]
    [Union(2, typeof(CharacterClip))]
    [Union(3, typeof(ActorClip))]
    public abstract class BaseClip : SceneElement, IClip, IDisposable, ISynchronizedMemberPathSegment
    {
        #region Members

        [IgnoreMember] protected readonly ILogger Logger;
        #endregion

        #region Members

        /// <summary>
        /// Raised through RaiseChangeRequested, which the main-target change handler calls, so
        /// subscribers hear about every main-target swap.
        /// </summary>
        public event EventHandler onChangeRequested;

        #endregion

        #region Properties

        [IgnoreMember]
        [PublicAPI]
        public string Name => name;

        [IgnoreMember]
        [PublicAPI]
        public Guid Guid => guid;
        [PublicAPI]
        public EventList<BaseLayer> GetLayers() => layers;
        #endregion
        #region Constructors

        /// <summary>
        /// The mainTarget property initializer runs before this body, so the reference exists when
        /// the handler is attached; each clip also gets a fresh guid here.
        /// </summary>
        public BaseClip()
        {
            Logger = Entities.Abstractions.Helper.Logger.GetLogger<BaseClip>();
            guid = GuidFactory.GenerateUniqueGuid();
            mainTarget.onValueChange += MainTargetOnValueChange;
        }

        /// <summary>
        /// Only detaches the main-target handler; the layers and the reference itself are left as
        /// they are.
        /// </summary>
        public virtual void Dispose()
        {
            mainTarget.onValueChange -= MainTargetOnValueChange;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Write-only path for the old "playrange" key: the legacy start and end are converted
        /// through seconds into TimeLong values and replace _playRange, so older data loads into
        /// the long-based range kept under "playrangeLong".
        /// </summary>
        [Key("playrange")]
        [PublicAPI]
        public TimeRange playRangeLegacy { set => _playRange = new TimeRangeLong(new TimeLong(value.start.GetSeconds()), new TimeLong(value.end.GetSeconds())); }
        [IgnoreMember]
        [ExposedProperty("Play Range", customSetter = "SetPlayRange")]
        [PublicAPI]
        public TimeRangeLong playRange
        {
            get => _playRange;
            // Calls Set on the existing _playRange instead of assigning a new object, so the field
            // keeps referring to the same instance.
            set => _playRange.Set(value);
        }

        [IgnoreMember]
        [PublicAPI]
        public bool isRecording { get; internal set; } = false;
        /// <summary>
        /// Custom setter named by the exposed property; it accepts the long-based or the legacy
        /// range, and any other type, null included, fails both pattern checks and throws
        /// ArgumentException.
        /// </summary>
        public void SetPlayRange(object newPlayRange)
        {
            if (newPlayRange is TimeRangeLong tmarl)
            {
                _playRange.Set(tmarl);
            }
            else if (newPlayRange is TimeRange tmr)
            {
                _playRange.Set(tmr);
            }
            else
            {
                throw new ArgumentException("SetPlayRange received a unsupported value type");
            }
        }

        /// <summary>
        /// List order matters: playback passes walk it by index, and the undo and redo commands
        /// refer to layers by index.
        /// </summary>
        [Key("layers")]
        [ExposedPropertyList("Layers", target: typeof(TimeActionInstanceLayer), initializer: "GetFriendlyName")]
        internal readonly EventList<BaseLayer> layers = new EventList<BaseLayer>();

        [Key("playrangeLong")]
        private TimeRangeLong _playRange = new TimeRangeLong();

        #endregion

        #region Dependency Guid Serialization

        [Key("clipMainTarget")]
        [ExposedProperty("Main Target")]
        public ComponentReference<AnimatableComponent> mainTarget { get; private set; } = new ComponentReference<AnimatableComponent>();

        /// <summary>
        /// Stays null until UpdateMetaData builds it from the main target's entity.
        /// </summary>
        [Key("targetReferenceMetaData")]
        public TakeMetaData targetReferenceMetaData { get; private set; } = null;

        /// <summary>
        /// Resolves the main target first, then each layer in list order; unlike Deserialize, the
        /// change handler stays attached during this call.
        /// </summary>
        public virtual void ResolveDependencies(IWorldOfEntities world)
        {
            mainTarget.Deserialize(world); 
            foreach (var layer in layers)
            {
                layer.ResolveDependencies(world);
            }
        }

        #endregion

        #region Deserialization

        public virtual void Deserialize(IWorldOfEntities world)
        {
            // Faulty layers are only collected here and removed after the loop, because the loop
            // is still enumerating layers.
            var faultyLayers = new List<BaseLayer>();
            foreach (var layer in layers)
            {
                try
                {
                    layer.Deserialize(world);    
                }
                catch (ArgumentException x)
                {
                    // Only ArgumentException marks a layer as corrupt; any other exception escapes
                    // Deserialize and leaves the remaining layers unprocessed.
                    Logger.Error(x, "[{ClipName}] Corrupted data in {Layer}, the layer will be removed!", name, layer);
                    faultyLayers.Add(layer);
                }
            }

            if (faultyLayers.Count > 0)
            {
                foreach (var layer in faultyLayers)
                    layers.Remove(layer);
            }

            //Fire event and load main target
            mainTarget.onValueChange -= MainTargetOnValueChange;
            mainTarget.Deserialize(world);
            mainTarget.onValueChange += MainTargetOnValueChange;

            //Manual trigger
            MainTargetOnValueChange(this, mainTarget.component);
        }

        #endregion

        #region Clip Time Methods

        /// <summary>
        /// OnClipEnter and OnClipLeave are empty hooks that subclasses can override.
        /// </summary>
        internal virtual void OnClipEnter()
        {
        }

        internal virtual void OnClipLeave()
        {
        }

        #endregion

        #region Target Methods

        /// <summary>
        /// Sync identifier tied to SetMainTarget through the Syncable attribute.
        /// </summary>
        public const string SET_MAIN_TARGET_ENTITY = nameof(BaseClip) + "_SetMainTargetEntity";

        [Syncable(SET_MAIN_TARGET_ENTITY)]
        [PublicAPI]
        public void SetMainTarget(AnimatableComponent target)
        {
            // Layers follow this change only through MainTargetOnValueChange, when the reference
            // raises its change event.
            mainTarget.component = target;
        }

        [PublicAPI]
        public virtual bool HasValidMainTarget()
        {
            return mainTarget.IsValid;
        }

        #endregion

        #region Layer Methods

        [PublicAPI]
        public LiveTimeActionReferenceLayer AddLiveLayerWithAction(BaseLiveAction action,
            AnimatableComponent target)
        {
            var newLayer = new LiveTimeActionReferenceLayer();

            //First reference so each layer has its own reference identity and to avoid danglin references.
            newLayer.reference.SetAction(action);
            // The clip may override this target in AddLayer: if the clip already has a target, the
            // layer receives the clip's target.
            newLayer.SetMainTarget(target);

            return AddLayer(newLayer);
        }

        [PublicAPI]
        public TimeActionInstanceLayer AddTimeActionLayerWithTarget(string actionName,
            AnimatableComponent target, List<object> bundledCommands = null)
        {
            // Only the redo list is passed on here; no undo list is recorded for this overload.
            var newLayer = new TimeActionInstanceLayer(actionName);
            newLayer.SetMainTarget(target);

            return AddLayer(newLayer, bundledCommands);
        }

        [PublicAPI]
        public TimeActionInstanceLayer AddTimeActionLayerWithTarget(TimeAction action,
            AnimatableComponent target)
        {
            var newLayer = new TimeActionInstanceLayer(action);
            newLayer.SetMainTarget(target);
            return AddLayer(newLayer);
        }

        [PublicAPI]
        internal int IndexOf<T>(T layer) where T : BaseLayer
        {
            return layers.IndexOf(layer);
        }

        [PublicAPI]
        public T InsertLayer<T>(int index, T layer, List<object> bundledCommands = null, List<object> undoBundledCommands = null) where T : BaseLayer
        {
            // The clip adopts the layer's target when it has none; unlike AddLayer, the clip's
            // existing target is not pushed onto the inserted layer.
            if (mainTarget.component == null)
                SetMainTarget(layer.mainTarget.component);

            layers.Insert(index, layer);

            // Redo is "#InsertAt" with {index, layer}, and the matching undo is "#RemoveAt" with
            // the same index.
            bundledCommands?.AddRange(new object[] {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers)) + "#InsertAt", new object[]
                {
                    index ,layer
                }
            });

            undoBundledCommands?.AddRange(new object[] {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers)) + "#RemoveAt", new object[]
                {
                    index
                }
            });

            return layer;
        }

        [PublicAPI]
        public T AddLayer<T>(T layer, List<object> bundledCommands = null, List<object> undoBundledCommands = null) where T : BaseLayer
        {
            // Example: if the clip target is null and the layer target is A, the clip adopts A. If
            // the clip target is B, the layer is set to B, and a clip with no target makes the
            // layer's target null.
            if (mainTarget.component == null &&
                layer.mainTarget.component != null)
                SetMainTarget(layer.mainTarget.component);
            else
                layer.SetMainTarget(mainTarget.component);

            layers.Add(layer);

            bundledCommands?.AddRange(new object[] {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers)) + "#Add", new object[]
                {
                    layer
                }
            });

            // Computed after Add, so Count - 1 is the slot the layer landed in; for example, 3
            // existing layers put the new one at index 3, and the undo removes index 3.
            undoBundledCommands?.AddRange(new object[] {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers)) + "#RemoveAt", new object[]
                {
                    layers.Count -1
                }
            });

            return layer;
        }

        [PublicAPI]
        public void RemoveAt(int index, List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {

            if (undoBundledCommands != null)
            {
                // The layer must be captured before RemoveAt so that the undo can reinsert that
                // same instance at the same index.
                var undoLayer = layers[index];
                undoBundledCommands.AddRange(new object[] {
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers)) + "#InsertAt", new object[]
                    {
                        index, undoLayer
                    }
                });
            }

            layers.RemoveAt(index);

            bundledCommands?.AddRange(new object[] {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(layers)) + "#RemoveAt", new object[]
                {
                    index
                }
            });
        }

        [PublicAPI]
        public void Remove(BaseLayer layer, List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            // A layer that is not in the list gives index -1, so the call does nothing and records
            // no commands.
            int index = layers.IndexOf(layer);

            if (index >= 0)
                RemoveAt(index, bundledCommands, undoBundledCommands);
        }

        [PublicAPI]
        public void ClearLayers()
        {
            // Clears the list and the clip target without recording any undo or redo commands.
            layers.Clear();
            SetMainTarget(null);
        }

        #endregion

        #region Time Methods

        [PublicAPI]
        public void RaiseChangeRequested()
        {
            onChangeRequested?.Invoke(this, EventArgs.Empty);
        }

        [PublicAPI]
        public TimeLong GetStartTime()
        {
            return _playRange.start;
        }

        [PublicAPI]
        public TimeLong GetEndTime()
        {
            return _playRange.end;
        }

        [PublicAPI]
        public float GetDuration()
        {
            return _playRange.duration.GetSeconds();
        }

        [PublicAPI]
        public float GetLayersDuration(bool untrimmedActions = true)
        {
            // Both bounds are zero when there are no layers, so the result is 0; untrimmedActions
            // is passed to both bounds so they use the same widening.
            return GetLayersMaxTime(untrimmedActions).GetSeconds() - GetLayersMinTime(untrimmedActions).GetSeconds();
        }

        [PublicAPI]
        public TimeLong GetLayersMinTime(bool untrimmedActions = true)
        {
            // The first flag lets the first layer seed min; without it, the zero seed would win
            // whenever every layer starts after zero.
            TimeLong min = TimeLong.zero;
            bool first = true;
            foreach (var layer in layers)
            {
                TimeLong layerStart = layer.range.start;
                TimeLong layerEnd = layer.range.end;
                //If is time action layer the start and end are affected by trim
                if (layer is BaseTimeActionLayer timeActionLayer)
                    timeActionLayer.GetRangeStartEnd(ref layerStart, ref layerEnd);

                //If we don't trim the actions then we need to correct the start and end based on the action data range
                if (untrimmedActions && layer is BaseTimeActionLayer baseTimeActionLayer && layer.action != null && layer.action is TimeAction timeAction)
                {
                    // Widens the start to the action's full data start mapped into clip time; for
                    // example, a layer trimmed to begin at 2s whose data maps to 1s reports 1s.
                    baseTimeActionLayer.ToClipTime(timeAction.dataRange.start, out TimeLong actionStart);
                    if (actionStart < layerStart)
                        layerStart = actionStart;
                }

                if (first || layerStart < min)
                {
                    min = layerStart;
                    first = false;
                }
            }
            return min;
        }

        [PublicAPI]
        public TimeLong GetLayersMaxTime(bool untrimmedActions = true)
        {
            TimeLong max = TimeLong.zero;
            bool first = true;
            foreach (var layer in layers)
            {
                TimeLong layerStart = layer.range.start;
                TimeLong layerEnd = layer.range.end;
                //If is time action layer the start and end are affected by trim
                if (layer is BaseTimeActionLayer timeActionLayer)
                    timeActionLayer.GetRangeStartEnd(ref layerStart, ref layerEnd);

                //If we don't trim the actions then we need to correct the start and end based on the action data range
                if (untrimmedActions && layer is BaseTimeActionLayer baseTimeActionLayer && layer.action != null && layer.action is TimeAction timeAction)
                {
                    // Mirrors the minimum search: the layer end is widened to the action's data
                    // end mapped into clip time, if that end is later.
                    baseTimeActionLayer.ToClipTime(timeAction.dataRange.end, out TimeLong actionEnd);
                    if (actionEnd > layerEnd)
                        layerEnd = actionEnd;
                }

                if (first || layerEnd > max)
                {
                    max = layerEnd;
                    first = false;
                }
            }
            return max;
        }

        [PublicAPI]
        public BaseLayer GetFirstLayerUsingAction(BaseAction action)
        {
            foreach (var layer in layers)
            {
                // Returns the first layer in list order whose action is this action; null means no
                // layer matched.
                if (layer.action == action)
                {
                    return layer;
                }
            }

            return null;
        }

        #endregion
        
        #region Playback
        
        /// <summary>
        /// animatables is one flat array; layer i owns animatablesPerLayerCount[i] entries starting
        /// at the sum of the earlier counts. With counts {2,3,1}, layer 2 reads index 5 with length
        /// 1. A length mismatch with layers throws before any pass runs.
        /// </summary>
        public static void PlaybackAnimationPassFlow(TimeLong time, BaseAnimatableReference[] animatables, int[] animatablesPerLayerCount, List<BaseLayer> layers)
        {
            if (animatablesPerLayerCount.Length != layers.Count)
            {
                throw new ArgumentException("[BaseClip] animatables per layer count are not aligned with a layer count itself");
            }

            int count = layers.Count;

            //Order of execution & Priorities
            //    1 - Reset drivers and constraints data
            //    2 - Load base motion data into driver + execute simulation data
            //    3 - Apply Constraints -> Priority to first layers
            //  Priorities are defined using the first layers as more important
            //    - First Layer, then overrides any previous ones.
            //    - Don't needs to have its motion data applied in set in constraints

        //1- Reset Read layers
            for (int i = 0; i < count; i++)
            {
                var layer = layers[i];

                if (layer == null)
                {
                    continue;
                }

                // Layers whose live action assigns data directly skip the reset and simulation
                // passes, but still run the animation pass and the constraint pass.
                if (HasLayerDirectDataAssignment(layer))
                {
                    continue;
                }

                var layerAnimatables = new ReadOnlySpan<BaseAnimatableReference>(animatables, animatablesPerLayerCount.Take(i).Sum(), animatablesPerLayerCount[i]);
                layer.ResetDriversAndConstraints(layerAnimatables);
            }

            // Entity-level relationship data is reset only after every layer has reset its own
            // drivers and constraints.
            foreach (var animatable in animatables)
            {
                if (animatable.TryGetTargetEntityComponentWithInterface(out RelationshipsComponent component))
                    component.ResetDriversAndConstraints();
            }

            //2- Trigger action base actions and drivers that are dependent on simulation to compute the first motion pass based on actions
            //We need to play the actions in order because actions inside constraints are dependent on simulation
            for (int i = 0; i < count; i++)
            {
                var layer = layers[i];
                if (layer == null)
                {
                    continue;
                }

                var layerAnimatables = new ReadOnlySpan<BaseAnimatableReference>(animatables, animatablesPerLayerCount.Take(i).Sum(), animatablesPerLayerCount[i]);
                layer.PlayAnimationPass(time, layerAnimatables);
            }


        //3 - Apply read layers simulation
            for (int i = 0; i < count; i++)
            {
                var layer = layers[i];
                if (layer == null || HasLayerDirectDataAssignment(layer))
                {
                    continue;
                }

                var layerAnimatables = new ReadOnlySpan<BaseAnimatableReference>(animatables, animatablesPerLayerCount.Take(i).Sum(), animatablesPerLayerCount[i]);
                layer.PlaySimulationsPass(time, layerAnimatables);
            }

        //4- Priority constraint layers + drivers dependants with Constraints. Direct Data setting also affects priority, but first it applies Motion Data
        for (int i = 0; i < count; i++)
            {  
                var layer = layers[i];
                if (layer == null)
                    continue;


                // Live actions that are in the background skip the constraint pass.
                if (layer.action is BaseLiveAction lal && lal.IsInBackground)
                    continue;

                var layerAnimatables = new ReadOnlySpan<BaseAnimatableReference>(animatables, animatablesPerLayerCount.Take(i).Sum(), animatablesPerLayerCount[i]);
                layer.PlayConstraints(time, layerAnimatables);
            }

        //5- Entity Level simulation that depend on constraints and drivers
            foreach (var animatable in animatables)
            {
                // Runs once per animatable reference, after every layer has applied its
                // constraints.
                if (animatable.TryGetTargetEntityComponentWithInterface(out RelationshipsComponent component))
                {
                    component.PlaybackAnimationPass();
                    component.PlayConstraints();
                }
            }
        }

        public void PlaybackAnimationPass(TimeLong time)
        {
            // The flattened array and the per-layer counts are rebuilt from the current layers on
            // every call.
            BaseAnimatableReference[] animatables = GetAllAnimatableReferences(out int[] animatablesCount, layers);

            PlaybackAnimationPassFlow(time, animatables, animatablesCount, layers);
        }

        private static bool HasLayerDirectDataAssignment(BaseLayer layer)
        {
            // A null layer or an action that is not a live action gives false.
            return layer?.action is BaseLiveAction bla && bla.HasDirectDataAssignment;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Uses the untrimmed bounds by default and changes the existing range object in place
        /// through the playRange getter.
        /// </summary>
        internal void SetPlayRangeToLayersRange()
        {
            playRange.SetStart(GetLayersMinTime());
            playRange.SetEnd(GetLayersMaxTime());
        }

        /// <summary>
        /// Throws if the target reference is invalid or has no entity; otherwise it builds new
        /// metadata from a hierarchy-stripped clone of that entity, replacing any previous value.
        /// </summary>
        public void UpdateMetaData()
        {
            // get MainTarget
            if (!mainTarget.IsValid)
                throw new Exception("Trying to UpdateMetaData for Take that doesn't have a MainTarget");

            if (!TryGetMainTargetEntity(out Entity entity))
                throw new Exception("No Entity found for the MainTarget");

            var tempInstance = EntityFactory.CloneAndStripHierarchyForTakeMetaData(entity);

            targetReferenceMetaData = new TakeMetaData(tempInstance);
        }

        /// <summary>
        /// Removes duplicates with Contains and skips null components, keeping the order in which
        /// each component is first seen.
        /// </summary>
        public static List<AnimatableComponent> GetAllAnimatables(List<BaseLayer> layers)
        {
            var animatables = new List<AnimatableComponent>();
            foreach (var layer in layers)
            {
                foreach (var animatableReference in layer.animatables)
                {
                    var animatable = animatableReference.target.component;
                    if (animatable != null && !animatables.Contains(animatable))
                    {
                        animatables.Add(animatable);
                    }
                }
            }

            return animatables;
        }

        /// <summary>
        /// The first pass sizes the array, and the second fills it layer by layer and records each
        /// layer's count. Duplicates are kept, unlike GetAllAnimatables, because each slice must
        /// match its own layer's animatables.
        /// </summary>
        public static BaseAnimatableReference[] GetAllAnimatableReferences(out int[] animatablesCount, List<BaseLayer> layers)
        {
            int animatablesAllCount = 0;
            foreach (var layer in layers)
            {
                animatablesAllCount += layer.animatables.Count;
            }

            var animatables = new BaseAnimatableReference[animatablesAllCount];
            animatablesCount = new int[layers.Count];

            animatablesAllCount = 0;
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                int perLayerAnimatablesCount = 0;
                foreach (var animatableReference in layer.animatables)
                {
                    animatables[animatablesAllCount] = animatableReference;
                    animatablesAllCount++;
                    perLayerAnimatablesCount++;
                }
                animatablesCount[i] = perLayerAnimatablesCount;
            }
            return animatables;
        }

        public BaseLayer GetFirstLayerUsingConstraint<T>() where T : BaseConstraint
        {
            foreach (var layer in layers)
            {
                // Requires every layer checked before a match to have a non-null action, because
                // action is dereferenced directly.
                if (layer.action.GetFirstConstraintByType<T>() != null)
                    return layer;
            }
            return null;
        }

        public bool TryGetFirstLayerUsingConstraint<T>(out BaseLayer layer) where T : BaseConstraint
        {
            layer = GetFirstLayerUsingConstraint<T>();

            return layer != null;
        }

        #endregion

        #region Events

        /// <summary>
        /// Gives every layer the new main target, then notifies listeners of onChangeRequested.
        /// </summary>
        private void MainTargetOnValueChange(object sender, AnimatableComponent e)
        {
            foreach (var layer in layers)
            {
                layer.SetMainTarget(e);
            }
            RaiseChangeRequested();
        }

        #endregion

        #region Ease Of Use

        [PublicAPI]
        public bool TryGetMainTargetEntityComponent<T>(out T entityComponent) where T : EntityComponent
        {
            // The bool result is ignored; a missing entity leaves the component null, so the
            // method returns false.
            TryGetMainTargetEntity(out var entity);

            entityComponent = entity?.GetComponent<T>();

            return entityComponent != null;
        }

        [PublicAPI]
        public bool TryGetMainTargetEntity(out Entity entity)
        {
            entity = GetMainTarget()?.entity;

            return entity != null;
        }

        [PublicAPI]
        public AnimatableComponent GetMainTarget()
        {
            return mainTarget?.component;
        }

        #endregion

        #region IPathSegmentBuilder Implementation

        /// <summary>
        /// The clip guid forms its path segment, and TotalPath prefixes it with the type name for
        /// synchronized member paths.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();

        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(nameof(BaseClip), PathSegment);
        #endregion
    }
}
