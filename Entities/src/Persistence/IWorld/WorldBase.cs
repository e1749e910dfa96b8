using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Curves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.Exceptions;
using Entities.Enumerators;
using Entities.ExposedDetails;
using Entities.Events;
using static Entities.Events.LiveInputEvents;
using Entities.Pipeline;
using Entities.Reflection;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Helper.Enums;
using Entities.Persistence.Serializer;
using Entities.Persistence.Statistics;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using MessagePack;
using MessagePack.Formatters;
using Newtonsoft.Json;
using Jalvorix.Configuration;
using Serilog;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Entities.Persistence.IWorld
{
	/// <summary>
	///     Represents world that can contain actors and obstacles.
	/// </summary>
	/// <remarks>
	///     Usually, Entities are deserialized as standalone content and added here at the startup
	///     or they are created via UI
	///     Liveinput Entities are added here after they start sending data
	/// </remarks>
	[MessagePackObject]
	public abstract class WorldBase : IWorldOfEntities, IDisposable
	{
		/// <summary>
		///     The cached CoilPro component.
		/// </summary>
		[MessagePack.IgnoreMember]
		private CoilProComponent _cachedCoilProComponent = null;

		/// <summary>
		///     Defines minimum number of requests before adding CoilPro
		/// </summary>
		[MessagePack.IgnoreMember]
		private int _coilProMinimumRequestsBeforeAdd = 29;

		/// <summary>
		/// Used in conjunction with _coilProMinimumRequestsBeforeAdd. Represents the last timestamp when
		/// a number of received requests to add CoilPro didn't meet threshold
		/// </summary>
		[IgnoreMember]
		private long _coilProTargetTimestamp;

		/// <summary>
		/// Represents the number of requests to add CoilPro
		/// </summary>
		[IgnoreMember]
		private int _coilProAddRequest;

		/// <summary>
		///     Defines maximum value of the CoilPro's sensor residual EMF value in mV before adding.
		///     As for the notice from Firmware developer, the typical max sensors residual EMF value
		///     is measuring roughly between (-10, 10)mV, so that threshold for residual EMF in mutual repulsion cycle
		///     should be set at around 25-30mV, for driven cycles at 20mV
		/// </summary>
		[MessagePack.IgnoreMember]
		private float _coilProAddResidualThreshold = 15;

		/// <summary>
		///     30FPS fixed update time.
		///     This is only for fallback option with enabled pipeline.
		/// </summary>
		public const float UPDATE_DT = 1.0f / 30.0f;

		/// <summary>
		/// Key under which world-update timing is begun and ended with StopWatchManager; it must be
		/// the same at both ends of UpdateTimeForPlayback so the measured entry matches.
		/// </summary>
		public const int UPDATE_WORLD_STOPWATCH_KEY = 1847672499;

		/// <summary>
		/// Tracked property values keyed by GetComponentPropertyChangeKey. The field stays null
		/// while nothing is tracked, so ProcessComponentPropertyChanges can return at once.
		/// </summary>
		[MessagePack.IgnoreMember]
		private Dictionary<int, ComponentPropertyValue> _trackedComponentProperties;

		/// <summary>
		/// Snapshot of one tracked property: a reference to the component, the property path and
		/// the last value reported. Value is compared against fresh reads to detect changes.
		/// </summary>
		private class ComponentPropertyValue
		{
			public readonly ComponentReference<EntityComponent> Component = new ComponentReference<EntityComponent>();
			public string PropertyName { get; private set; }
			public object Value { get; set; }

			public ComponentPropertyValue(EntityComponent component, string propertyName, object value)
			{
				// The reference is set silently, so taking the snapshot raises no reference-change
				// notification.
				Component.SetComponentSilently(component);
				PropertyName = propertyName;
				Value = value;
			}
		}

		#region SystemMeta

		public event EventHandler<Entity> onEntityRemoved;
		public event EventHandler<IComponentReference> onComponentReferenceUpdated;
		public event EventHandler<ComponentPropertyChangedEvent> OnComponentPropertyValueChanged;
		public event EventHandler<LiveInputAssetsEventArg> onLiveInput;
		public event EventHandler<PairStatusEventArgs> onPairStatusUpdated;
		public event EventHandler<ActiveClipEventArgs> onSetActiveClip;
		public event EventHandler<ActiveClipEventArgs> onClearActiveClip;
		public event EventHandler<LiveActorClipAddCoilEventArg> OnLiveActorClipAddCoil;
		public event EventHandler<LiveActorClipRemoveCoilEventArg> OnLiveActorClipRemoveCoil;
		public event EventHandler onWorldUpdated;

		/// <summary>
		/// Pipeline marker exposed to callers. It is never serialized and only derived types set
		/// it.
		/// </summary>
		[IgnoreMember]
		public int RunningPipeline { get; protected set; } = 0;

		#endregion

		#region Properties

		public abstract bool TrySyncLiveInputWorld(IWorldOfEntities otherWorld);
		#region ActiveClip

		[IgnoreMember]
		public IClipPlayer activeClip
		{
			get => animation.activeClipReference;
		}

		#endregion

		#region serializable version properties

		/// <summary>
		///     Name of the world (playback).
		/// </summary>
		[Key("Name")]
		public string Name { get; set; }

		#endregion

		#region Components

		/// <summary>
		/// Gets the CoilPro component in the world
		/// </summary>
		public CoilProComponent GetCoilPro()
		{
			//return cached coilPro component
			if (_cachedCoilProComponent != null)
				return _cachedCoilProComponent;

			//find coilpro in world when cached one does not exist
			foreach (EntityComponent component in Indexer.Components)
			{
				// The first CoilProComponent found is cached, so later calls skip the scan. The
				// cache is cleared only by ClearWorld, or replaced when a new CoilPro is created.
				if (component is CoilProComponent tmpComponent)
				{
					//cache coilPro component
					_cachedCoilProComponent = tmpComponent;
					return tmpComponent;
				}
			}

			return null;
		}

		/// <summary>
		/// Gets the CoilPro live action from all available live actions.
		/// </summary>
		/// <returns>The CoilPro live action.</returns>
		public CoilProLiveAction GetCoilProLiveAction() =>
			animation.GetCoilProLiveAction();

		/// <summary>
		/// Updates the coil pro when a live input is updated.
		/// </summary>
		/// <param name="liveInput">The live input.</param>
		/// <param name="liveAction">The live action.</param>
		/// <param name="allowToAddCoilProInput">A value indicating whether coilpro can be created.</param>
		internal void UpdateCoilProFromLiveInput(BaseLiveInputComponent liveInput, BaseLiveAction liveAction, bool allowToAddCoilProInput = true)
		{
			// Only smartgloves that report CoilPro availability can feed or create the world
			// CoilPro; every other input type is ignored here.
			if (liveInput is SmartglovesComponent smartglovesComponent && smartglovesComponent.IsCoilProAvailable())
			{
				//last updated action timestamps (for target action)
				long newSystemTimestamp = liveAction.LastSystemTimestamp;
				TimeLong newHardwareTimestamp = liveAction.LastHardwareTimestamp;

				// The world holds at most one CoilPro live action. If it exists it is refreshed;
				// if not, it may be created.
				CoilProLiveAction coilProLiveAction = GetCoilProLiveAction();
				// no coilpro - create one...can be created by request or initialization - reset coilpro animation curve
				if (coilProLiveAction != null)
				{
					var oldSystemTimestamp = coilProLiveAction.LastSystemTimestamp;

					// Avoid old smartgloves packet updates...
					coilProLiveAction.LastSystemTimestamp = Math.Max(newSystemTimestamp, oldSystemTimestamp);
					// Only the system timestamp is merged here; the hardware timestamp of an
					// existing CoilPro action is left as it is.
					coilProLiveAction.NotifyPacketReceived();
				}
				else if(allowToAddCoilProInput)
				{
					//create CoilPro input only when EMF residual threshold is reached
					if (smartglovesComponent.GetCoilProSensorEmfResidual() < _coilProAddResidualThreshold)
					{
						//create coilpro and set its timestamps
						AddCoilProOnInputConnected(newSystemTimestamp, newHardwareTimestamp);
					}
				}
			}
		}

		#endregion

		#endregion

		#region Updates

		#region Actor Component

		/// <summary>
		/// Raises OnLiveActorClipAddCoil so listeners can attach the world CoilPro to this clip. It
		/// does nothing if the clip already has both a paired CoilPro and a CoilPro layer, or if
		/// either glove is unpaired or lacks CoilPro.
		/// </summary>
		private void UpdateLiveActorClipWithCoilPro(LiveActorClip actorClip)
		{
			// if we already have CoilPro (recording or having layer)
			if (actorClip.PairedCoilPro.IsValid && actorClip.HasCoilProLayer())
				return;

			//check that gloves are paired
			if (actorClip.pairedSmartgloveLeft.IsValid && actorClip.pairedSmartgloveLeft.component.IsCoilProAvailable() &&
			    actorClip.pairedSmartgloveRight.IsValid && actorClip.pairedSmartgloveRight.component.IsCoilProAvailable())
			{
				// GetCoilPro() is dereferenced here, so a CoilPro entity must already exist. The
				// caller only reaches this when GetCoilPro() returned non-null.
				LiveActorClipAddCoilEventArg arg = new LiveActorClipAddCoilEventArg(actorClip, GetCoilPro().entity, GetCoilProLiveAction());

				// Notification to sync with slaves players
				OnLiveActorClipAddCoil?.Invoke(this, arg);
			}


		}

		/// <summary>
		/// If we have a full body capture data then we should transition to a full state and hide IK/Retargeting control as data becomes stale
		/// Otherwise we always revert to hand/partial control
		/// <param name="actorClip">The actor clip.</param>
		/// <param name="dt">The deltatime.</param>
		/// </summary>
		private void ProcessInverseKinematicTransition(LiveActorClip actorClip, float dt)
		{
			// Every link must be present: a CoilPro layer, a main Newton with a kinematic model, a
			// paired body capture and both gloves. If any one is missing, the input control weight
			// is left untouched.
			if (actorClip.HasCoilProLayer()
			    && actorClip.GetMainTargetNewton() is { } newtonComponent
			    && newtonComponent.entity.TryGetComponent<KinematicModelComponent>(out var kinematicModelComponent)
			    && newtonComponent.TryGetPairedBodyCapture(out var actorLiveBodyCapture, true, true)
			    && actorClip.pairedSmartgloveLeft.component is { } smartgloveLeft
			    && actorClip.pairedSmartgloveRight.component is { } smartgloveRight)
			{
				// The nearer of the two gloves decides the weight. The squared distances are
				// compared first and only the smaller one is square-rooted.
				float distanceSq = MathF.Min(SmartGlovesNewtonRelations.GetWorldSensorDistanceSquared(smartgloveLeft), SmartGlovesNewtonRelations.GetWorldSensorDistanceSquared(smartgloveRight));
				float distance = (float) Math.Sqrt(distanceSq);

				float halfArmSpan = Mathf.Abs(newtonComponent.actorProfileComponent.armSpan) * 0.5f;
				// The weight is 0 at a distance of 4.8 minus half the arm span and 1 at 4.8.
				// Example: an arm span of 1.8 gives a half span of 0.9, so the range is 3.9 to
				// 4.8, and a distance of 4.35 gives 0.5. Abs guards against a negative arm span.
				float targetWeight = Mathf.InverseLerp(4.8f - halfArmSpan, 4.8f, distance);
				kinematicModelComponent.SetInputControlWeight(targetWeight);

				if (actorClip.isRecording && actorClip.GetRootAction() is { } rootAction)
				{
					// While recording, the weight is keyed at the left glove's recording-local
					// time, so the curve lines up with the glove data on the same clip.
					TimeLong localTime = actorClip.liveSmartgloveLeftAction.action.GetRecordingLocalTime();

					rootAction.KeyProperty(
						localTime,
						kinematicModelComponent.InputControlWeight,
						kinematicModelComponent, "*MainTarget*", "InputControlWeight", null, null, true);
				}
			}
		}

		/// <summary>
		/// Drops the recorded InputControlWeight curve from the root action. It uses the same
		/// "*MainTarget*" path that ProcessInverseKinematicTransition keys.
		/// </summary>
		protected void StopRecordingForLiveClipWithCoilPro(LiveActorClip actorClip)
		{
			// GetMainTargetNewton() is dereferenced here without a null check. Callers must only
			// use this on clips that have a main Newton.
			if (actorClip.HasCoilProLayer()
			    && actorClip.GetMainTargetNewton().entity.TryGetComponent<KinematicModelComponent>(out var kinematicModelComponent)
			    && actorClip.GetRootAction() is { } rootAction)
			{
				rootAction.RemoveCurveForProperty(kinematicModelComponent, "*MainTarget*", "InputControlWeight");
			}
		}

		/// <summary>
		/// Updates the live actor clip pairing with coil pro...
		/// </summary>
		/// <param name="actorClip">The actor clip.</param>
		/// <param name="bundleCommands">The bundled commands.</param>
		private void UpdateLiveActorClipPairingWithCoilPro(LiveActorClip actorClip, List<object> bundleCommands)
		{
			// if we already have CoilPro (recording or having layer)
			if (actorClip.PairedCoilPro.IsValid && actorClip.HasCoilProLayer())
				return;

			// Only if we do NOT already have paired CoilPro (recording or layer) and actor has valid references for BOTH smartglove sensors - try to pair CoilPro
			if (actorClip.pairedSmartgloveLeft.IsValid && actorClip.pairedSmartgloveLeft.component.IsCoilProAvailable() &&
			    actorClip.pairedSmartgloveRight.IsValid && actorClip.pairedSmartgloveRight.component.IsCoilProAvailable())
			{
				//fetch world coilpro and check if we have coilpro action... 
				actorClip.SetCoilProReferences(GetCoilPro(), GetCoilProLiveAction(), bundleCommands);
				// The references are set before the layer is created, so the layer is built around
				// the CoilPro action just assigned. Both steps append their sync entries to
				// bundleCommands.
				actorClip.CreateCoilProLayer(bundleCommands);
			}
		}

		#endregion

		#region CoilPro

		/// <summary>
		/// Sets the minimum number of requests before the CoilPro can be created.
		/// </summary>
		/// <param name="value">The value.</param>
		public void SetCoilProMinimumRequests(int value = 0)
		{
			// A value of 0 or less turns off the request-count gate in AddCoilProOnInputConnected,
			// so the CoilPro is created on the first qualifying packet.
			_coilProMinimumRequestsBeforeAdd = value;
		}

		/// <summary>
		/// Initializes the CoilPro settings.
		/// </summary>
		public void InitCoilProSettings()
		{
			// Reads the residual threshold from settings with a default of 15. The cast assumes
			// the stored value converts to float.
			_coilProAddResidualThreshold = (float)SettingsManager.Current.GetValue("CreateCoilResidualThreshold", 15);
		}

		/// <summary>
		///     Setup new CoilPro instance when input is connected
		/// </summary>
		private void AddCoilProOnInputConnected(long systemTimestamp, TimeLong hardwareTimestamp)
		{
			//stop if recording
			if (IsRecording)
				return;

			// if we already have CoilPro Action
			if (animation.GetCoilProLiveAction() != null)
				return;

			//only if the conditions for minimum number of requests has been met
			if (_coilProMinimumRequestsBeforeAdd > 0)
			{
				// Debounce rule. A request arriving after the window end resets the count to 0,
				// opens a new window 10,000,000 timestamp units long and returns. Requests inside
				// the window are counted, and creation happens once the count reaches the minimum.
				// Example: with a minimum of 29, the opening request plus 29 more inside the
				// window lets the last of them create the CoilPro.
				_coilProAddRequest++;

				//if not in a calculated timestamp
				if (systemTimestamp > _coilProTargetTimestamp)
				{
					//reset requests
					_coilProAddRequest = 0;

					//set the end of the next check window
					_coilProTargetTimestamp = systemTimestamp + 10000000L;
					return;
				}

				//if did not meet the required number of requests yet
				if (_coilProAddRequest < _coilProMinimumRequestsBeforeAdd)
				{
					return;
				}

				// The count is reset so a later re-creation has to build up requests again.
				_coilProAddRequest = 0;
			}

			//create coil pro
			Entity coilProEntity = EntityFactory.CreateCoilPro();
			// The new component is cached at once, so GetCoilPro returns it without a scan.
			_cachedCoilProComponent = coilProEntity.GetComponent<CoilProComponent>();
			CoilProLiveAction coilProAction = (CoilProLiveAction) _cachedCoilProComponent.CreateNewLiveAction(null);
			coilProAction.LastSystemTimestamp = systemTimestamp;
			coilProAction.LastHardwareTimestamp = hardwareTimestamp;
			// Constraints are set up, and the timestamps are copied from the triggering glove
			// packet, before NotifyPacketReceived. Readers of the action then never see it live
			// but half set up.
			coilProAction.InitializeConstraints("*CoilPro*", _cachedCoilProComponent, null);

			//notify we have received the packet only after everything is set
			coilProAction.NotifyPacketReceived();

			//invoke onLiveInput handler for coilpro and wait for it
			InvokeLiveInputAndWait(coilProEntity, coilProAction);
		}

		/// <summary>
		/// Raises onLiveInput on a pool thread and blocks until the handler sets the event it
		/// receives. With no subscribers, or when the handler throws, the event is set here instead.
		/// </summary>
		private void InvokeLiveInputAndWait(Entity rootEntity, BaseLiveAction liveAction)
		{
			ManualResetEventSlim resetEvent = new ManualResetEventSlim();

			//fire and forget
			Task.Run(() =>
			{
				try
				{
					var handler = onLiveInput;
					if (handler == null)
					{
						resetEvent.Set();
						return;
					}

					handler.Invoke(this, new LiveInputAssetsEventArg(rootEntity, liveAction, resetEvent));
				}
				catch (Exception ex)
				{
					_logger.Error(ex,"LiveInput asset invoke is failed for {RootEntityName} and {LiveActionName}", rootEntity.name,
						liveAction.name);
					resetEvent.Set();
				}
			});

			//wait first blocking
			resetEvent.Wait();
		}
		#endregion

		#endregion

		#region World Properties

		/// <summary>
		///     holds all the entities
		/// </summary>
		[Key("RootEntities")] public EventList<Entity> RootEntities { get; set; } = new EventList<Entity>();

		/// <summary>
		///     holds all the scene animation
		///     NOTE: this should be always called, in the constructor to initialize the animation
		/// </summary>
		[Key("LACSSceneObjects")] public WorldAnimationContainer animation { get; set; }

		/// <summary>
		///     Holds indexer, fast access to entities and components inside the world
		/// </summary>
		[IgnoreMember] public WorldIndexer Indexer { get; set; }

		/// <summary>
		/// Stopwatch timestamp of the last completed playback update; it is set at the end of
		/// UpdateTimeForPlayback.
		/// </summary>
		[IgnoreMember] protected long updateTicks { get; set; } = 0;

		/// <summary>
		/// Serialization-only setter. It copies the ticks of the older Time format into
		/// liveInputWorldTime, so old data loads into the TimeLong field.
		/// </summary>
		[Key("Time")]
		public Time liveInputWorldTimeLegacy
		{
			set => liveInputWorldTime.SetTicks(value.GetTicks());
		}

		/// <summary>
		///     the last world time when the playback was updated
		/// </summary>
		[IgnoreMember] public TimeLong lastPlaybackUpdateTime { get; protected set; } = TimeLong.zero;

		/// <summary>
		///     the world time of the live input
		/// </summary>
		[Key("TimeLong")]
		public TimeLong liveInputWorldTime { get; set; }

		/// <summary>
		/// Set by derived types. While it is true, no CoilPro is created.
		/// </summary>
		[IgnoreMember]
		protected bool IsRecording { get; set; } = false;

		/// <summary>
		/// An event representing cleanup done by last device pairing/unpairing operation. It is initially set to avoid blocking.
		/// </summary>
		[IgnoreMember]
		protected ManualResetEventSlim devicePairingEvent { get; private set; } = new ManualResetEventSlim(true);

		/// <summary>
		/// Guards the active clip and the live actor clip list against concurrent playback. Add,
		/// remove and layer changes on those take this lock.
		/// </summary>
		[IgnoreMember]
		public readonly object playbacklock = new object();

		[IgnoreMember]
		private readonly Dictionary<string, NewtonComponent> _ghostInputConnectedDictionary = new Dictionary<string, NewtonComponent>();

		/// <summary>
		/// Live action mapped to the input component it came from. Only actions that got a ghost
		/// are entered here, and Remove(BaseLiveAction) uses it to find the ghost to delete.
		/// </summary>
		[IgnoreMember]
		private readonly Dictionary<BaseLiveAction, BaseLiveInputComponent> _baseLiveActionProductDictionary = new Dictionary<BaseLiveAction, BaseLiveInputComponent>();

		[IgnoreMember]
		public int inputProductID { get; set; } = 1;

		[IgnoreMember]
		public string inputDeviceID { get; set; } = "None";

		/// <summary>
		/// Statistics for the messages the UI uses.
		/// </summary>
		[IgnoreMember]
		public LiveDataStatisticsManager liveDataStatistics { get; set; } = null;
		#endregion

		#region world-animation

		[IgnoreMember]
		private readonly EventFire _eventQueue = new EventFire();

		[IgnoreMember]
		private readonly ILogger _logger = Logger.GetLogger<WorldBase>();

		#endregion

		protected WorldBase()
		{
		}

		#region Events

		/// <summary>
		///     Fires all events in the event queue
		/// </summary>
		protected void FireEvents(TimeLong currentTime) =>
			_eventQueue.Fire(currentTime);

		/// <summary>
		/// The action is queued and runs on the next FireEvents call with that call's time, not
		/// immediately.
		/// </summary>
		public void FireInTheEndOfPipeline(Action<TimeLong> action)
		{
			_eventQueue.Register(action);
		}

		public void FireCurrentEventQueue(TimeLong currentTime) =>
			FireEvents(currentTime);

		public void FireCurrentEventQueue() =>
			FireEvents(lastPlaybackUpdateTime);

		/// <summary>
		/// Starts tracking a property and returns its key. The current value is taken as the
		/// baseline, so only later changes are reported. Registering the same pair twice keeps the
		/// first baseline and returns the same key.
		/// </summary>
		public int RegisterComponentPropertyValueChange(EntityComponent component, string propertyName)
		{
			_trackedComponentProperties ??= new Dictionary<int, ComponentPropertyValue>();
			var key = GetComponentPropertyChangeKey(component, propertyName);

			if (!_trackedComponentProperties.ContainsKey(key))
			{
				// The accessor may be null for an unresolvable path. The baseline is then null and
				// the entry is still stored.
				var accessor = DeepAccessorFactory.Create(component, propertyName);
				var value = accessor?.GetValue();
				var componentPropertyValue = new ComponentPropertyValue(component, propertyName, value);

				_trackedComponentProperties.Add(key, componentPropertyValue);
			}

			return key;
		}

		public void UnRegisterComponentPropertyValueChange(EntityComponent component, string propertyName)
		{
			var key = GetComponentPropertyChangeKey(component, propertyName);
			UnRegisterComponentPropertyValueChange(key);
		}

		public void UnRegisterComponentPropertyValueChange(int changeId)
		{
			if (_trackedComponentProperties == null)
				return;

			if (_trackedComponentProperties.ContainsKey(changeId))
				_trackedComponentProperties.Remove(changeId);

			// The dictionary is dropped when it becomes empty, so the per-update pass costs
			// nothing until something is registered again.
			if (_trackedComponentProperties.Count == 0)
				_trackedComponentProperties = null;
		}

		public void RemoveAllComponentPropertyValueChange()
		{
			if (_trackedComponentProperties != null)
			{
				_trackedComponentProperties.Clear();
				_trackedComponentProperties = null;
			}
		}

		/// <summary>
		/// The key is the string hash of guid plus "_" plus property name. String hashes are not
		/// guaranteed to stay the same across process runs, so keys should not be persisted.
		/// </summary>
		private int GetComponentPropertyChangeKey(EntityComponent component, string propertyName) => (component.guid + "_" + propertyName).GetHashCode();

		private void ProcessComponentPropertyChanges()
		{
			if (_trackedComponentProperties == null)
				return;

			List<int> remove = null;
			// Entries whose component is gone are collected and removed after the loop, because
			// removing from a Dictionary while enumerating it throws.
			foreach (var item in _trackedComponentProperties)
			{
				var prop = item.Value;
				if (!prop.Component.IsValid)
				{
					remove ??= new List<int>();
					remove.Add(item.Key);
					continue;
				}

				var accessor = DeepAccessorFactory.Create(prop.Component.component, prop.PropertyName);
				if (accessor != null)
				{
					var value = accessor.GetValue();
					// The stored value is updated before the event is raised, so a handler reading
					// the state sees the value it was notified about.
					if (CheckForComponentPropertyValueChange(prop.Value, value))
					{
						prop.Value = value;

						var key = GetComponentPropertyChangeKey(prop.Component.component, prop.PropertyName);
						OnComponentPropertyValueChanged?.Invoke(this,
							new ComponentPropertyChangedEvent(key, prop.Component.component, prop.PropertyName, value));
					}
				}
			}

			if (remove != null)
			{
				foreach (var item in remove)
				{
					_trackedComponentProperties.Remove(item);
				}
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private bool CheckForComponentPropertyValueChange(object value, object newValue)
		{
			// Only float, int, bool, Vector3 and enum values are supported. Floats count as
			// changed beyond 0.0001, so 1.00005 against 1.0 is not a change. Any other type
			// throws. The old value must have the same type or the cast throws; that includes a
			// null baseline.
			var notEqual = newValue switch
			{
				float f => Mathf.Abs(f - (float) value) > 0.0001f,
				int i => i != (int) value,
				bool b => b != (bool) value,
				Vector3 v3 => v3 != (Vector3) value,
				Enum e => (int) Convert.ChangeType(newValue, e.GetTypeCode()) != (int) value,
				_ => throw new ArgumentOutOfRangeException(newValue.GetType().Name)
			};
			return notEqual;
		}

		#endregion

		#region Playback Bindings

		/// <summary>
		///     Removes the active clip from the world, the clip will not be updated anymore
		///     so it means that it will lose control over the components it was driving.
		/// </summary>
		public void RemoveActiveClip()
		{
			lock (playbacklock)
			{
				// Clearing runs under the lock so playback never sees a half-switched clip. The
				// face mesh update is done outside the lock.
				ClearActiveClip();
			}

			UpdateFaceMeshVisibility();
		}

		/// <summary>
		///     Sets a new active clip to the world.
		/// </summary>
		public void SetActiveClip(IClipPlayer clip)
		{
			if (clip == null)
				throw new ArgumentNullException(nameof(clip));

			// Setting the clip that is already active is a no-op, so the enter and leave callbacks
			// do not fire twice.
			if (clip == activeClip)
				return;

			lock (playbacklock)
			{
				// Order matters. The old clip leaves, which makes live clips enter again; then the
				// live clips leave, the new clips enter, and only then does the reference switch
				// and the event fire.
				ClearActiveClip();
				NotifyLiveClipOnLeave();

				foreach (var animationClip in clip.GetClips())
				{
					animationClip.OnClipEnter();
				}

				animation.activeClipReference = clip;

				onSetActiveClip?.Invoke(this, new ActiveClipEventArgs(activeClip));
			}

			UpdateFaceMeshVisibility();
		}

		/// <summary>
		/// Live actor clips drive the scene only while no clip player is active. These helpers
		/// switch them in and out together.
		/// </summary>
		protected void NotifyLiveClipOnEnter()
		{
			var liveActorClips = animation.sceneLiveActorClips;
			var count = liveActorClips.Count;
			for (int i = 0; i < count; ++i)
			{
				var actorClip = liveActorClips[i];
				actorClip.OnClipEnter();
			}
		}

		protected void NotifyLiveClipOnLeave()
		{
			var liveActorClips = animation.sceneLiveActorClips;
			var count = liveActorClips.Count;
			for (int i = 0; i < count; ++i)
			{
				var actorClip = liveActorClips[i];
				actorClip.OnClipLeave();
			}
		}

		/// <summary>
		/// The reference is captured before clearing, so the event still reports the clip that was
		/// removed. Live actor clips re-enter because they take back control.
		/// </summary>
		private void ClearActiveClip()
		{
			if (activeClip == null)
				return;

			var clip = activeClip;

			foreach (var toBeRemovedClip in activeClip.GetClips())
			{
				toBeRemovedClip.OnClipLeave();
			}

			animation.activeClipReference = null;

			NotifyLiveClipOnEnter();

			onClearActiveClip?.Invoke(this, new ActiveClipEventArgs(clip));
		}

		/// <summary>
		/// With an active clip, face visibility follows each actor clip's face layer. Otherwise it
		/// follows face-capture pairing for every root Newton. Both paths also process a pending
		/// straight-pose reset.
		/// </summary>
		private void UpdateFaceMeshVisibility()
		{
			if (animation.activeClipReference != null && animation.activeClipReference.HasClips())
			{
				foreach (var clip in animation.activeClipReference.GetClips())
				{
					if (!(clip is ActorClip actorClip))
						continue;

					var newtonComponent = actorClip.GetMainTargetNewton();

					// Ghosts and NULLS are excluded from issuing Reset Commands, and they should hide their face meshes at all cost
					if (newtonComponent == null || newtonComponent.IsUnpairedLiveInputGhost())
					{
						continue;
					}

					newtonComponent.RequestResetToStraightPose();
					newtonComponent.CheckForResetToStraightPose();

					newtonComponent.SetShowNewtonFace(actorClip.HasFaceLayer());
				}
			}
			else
			{
				foreach (var entity in RootEntities)
				{
					var newtonComponent = entity.GetComponent<NewtonComponent>();

					// Ghosts and NULLS are excluded from issuing Reset Commands, and they should hide their face meshes at all cost
					if (newtonComponent == null || newtonComponent.IsUnpairedLiveInputGhost())
					{
						continue;
					}

					newtonComponent.RequestResetToStraightPose();
					newtonComponent.CheckForResetToStraightPose();
					newtonComponent.SetShowNewtonFace(newtonComponent.IsPairedToFaceCapture(false));

				}
			}
		}

		#endregion

		#region Find World Object methods

		/// <summary>
		///     returns the object that holds the searched guid
		/// </summary>
		/// <param name="guid"></param>
		/// <returns></returns>
		public BaseAction GetActionById(Guid guid)
		{
			//Search in live actions
			var liveAction = GetLiveActionByID(guid);
			if (liveAction != null)
				return liveAction;

			//Search in scene animation takes
			var layers = animation.sceneAnimationClips.SelectMany(x => x.GetClips()).SelectMany(x => x.GetLayers());
			// Live actions are searched first; after them only the first layer whose action has
			// the guid is taken. Layers without an action are skipped through the
			// null-conditional.
			var actionInLayer = layers.FirstOrDefault(x => x.action?.guid == guid);
			if (actionInLayer != null)
				return actionInLayer.action;

			return null;
		}

		/// <summary>
		///     find Live Action by GUID
		/// </summary>
		public BaseLiveAction GetLiveActionByID(Guid guid)
		{
			var actions = animation.sceneLiveActions;
			var count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				var takeItem = actions[i];
				if (takeItem.guid == guid)
					return takeItem;
			}

			return null;
		}

		public BaseLiveAction GetLiveActionByDeviceID(string deviceID)
		{
			var actions = animation.sceneLiveActions;
			var count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				if (actions[i].DeviceID == deviceID)
					return actions[i];
			}

			return null;
		}

		/// <summary>
		///     find Live Action by GUID
		/// </summary>
		public T GetLiveActionByID<T>(Guid guid) where T : BaseLiveAction => (T) GetLiveActionByID(guid);

		/// <summary>
		/// Narrower lookups go through the generic overload, which throws on a null animatable.
		/// </summary>
		public BaseLiveAction FindLiveActionFor(AnimatableComponent animatable) => FindLiveActionFor<BaseLiveAction>(animatable);

		/// <summary>
		/// Finds the clip whose main target is the given animatable, in the active clip or in the live actor clips.
		/// </summary>
		/// <param name="animatable"></param>
		/// <returns></returns>
		public BaseClip FindClipFor(AnimatableComponent animatable)
		{
			lock (playbacklock)
			{
				//Search in live clips, actor clips
				if (!TryGetActiveClip(out var clipPlayer))
					return animation.sceneLiveActorClips.FirstOrDefault(e => e.mainTarget.component == animatable);

				// Live actor clips are searched only when no non-empty clip player is active,
				// matching which clips currently drive the scene.
				return clipPlayer.GetClips().FirstOrDefault(e => e.mainTarget.component == animatable);
			}

		}

		/// <summary>
		///     Finds the live action for the given animatable
		/// </summary>
		public ActionType FindLiveActionFor<ActionType>(AnimatableComponent animatable) where ActionType : BaseLiveAction
		{
			if (animatable == null)
			{
				throw new ArgumentNullException($"{nameof(WorldBase)}:{nameof(FindLiveActionFor)}: Given animatable cannot be null");
			}

			// This is a direct cast, so a live action of a different type makes it throw rather
			// than return null.
			return (ActionType)animation.FindLiveActionFor(animatable);
		}

		#endregion

		#region Remove/Add entries

		#region Remove

		/// <summary>
		///     Removes a scene element from the World
		/// </summary>
		public void Remove(ISceneElement sceneElement)
		{
			switch (sceneElement)
			{
				case Entity asEntity:
					Remove(asEntity);
					break;
				case BaseLiveAction asLive:
					Remove(asLive);
					break;
				case IClipPlayer asClip:
					Remove(asClip);
					break;
				case LiveActorClip asLiveActorClip:
					Remove(asLiveActorClip);
					break;
			}
		}

		/// <summary>
		///     Remove the Entity from the world graph
		/// </summary>
		public void Remove(Entity entity)
		{
			// The entity leaves the world and the indexer even if it is not a root. Only roots are
			// taken from RootEntities and raise onEntityRemoved.
			entity.RemoveFromWorld();

			Indexer?.DeIndexEntity(entity);

			if (RootEntities.Contains(entity))
			{
				RootEntities.Remove(entity);
				onEntityRemoved?.Invoke(this, entity);
			}
		}

		/// <summary>
		///     Removes live action from the list.
		/// </summary>
		public void Remove(BaseLiveAction liveAction)
		{
			if (animation.sceneLiveActions.Contains(liveAction))
			{
				// Only actions that have a ghost are in this map. For them the ghost's live clip
				// and ghost root entity are removed too. The ghost lookup uses the indexer, so a
				// device ID missing from the ghost map throws here.
				if (_baseLiveActionProductDictionary.TryGetValue(liveAction, out var deviceComponent))
				{
					// Remove LiveActorClip if Present
					if (TryGetLiveActorClip(_ghostInputConnectedDictionary[deviceComponent.DeviceID], out var targetLiveActorClip))
					{
						Remove(targetLiveActorClip);
					}

					_baseLiveActionProductDictionary.Remove(liveAction);

					// Remove Ghost     
					Remove(_ghostInputConnectedDictionary[deviceComponent.DeviceID].entity.root);
					_ghostInputConnectedDictionary.Remove(deviceComponent.DeviceID);
				}

				// Remove LiveAction
				animation.sceneLiveActions.Remove(liveAction);
			}
		}

		/// <summary>
		/// Removes the take.
		/// </summary>
		public void Remove(AnimationClip clip)
		{
			// The clip is removed from storage first; if it was active, it is also cleared and the
			// face mesh refreshed.
			animation.Remove(clip);
			if (activeClip == clip)
			{
				RemoveActiveClip();
			}
		}

		/// <summary>
		/// Removes the clip player.
		/// </summary>
		public void Remove(IClipPlayer clip)
		{
			animation.Remove(clip);
			if (activeClip == clip)
			{
				RemoveActiveClip();
			}
		}

		/// <summary>
		/// Removes the live clip from scene.
		/// </summary>
		public void Remove(LiveActorClip clip)
		{
			lock (playbacklock)
			{
				if (animation.sceneLiveActorClips.Contains(clip))
				{
					animation.sceneLiveActorClips.Remove(clip);
				}
			}

			// Removing a live clip can change which Newtons show faces, so visibility is
			// recomputed outside the lock.
			UpdateFaceMeshVisibility();
		}

		#endregion

		#region Add

		/// <summary>
		/// Adds the given scene element to the world.
		/// </summary>
		/// <param name="sceneElement"></param>
		public void Add(ISceneElement sceneElement)
		{
			switch (sceneElement)
			{
				case Entity asEntity:
					AddEntityAsRoot(asEntity);
					break;
				case BaseLiveAction asLive:
					AddLiveAction(asLive);
					break;
				case IClipPlayer asClip:
					AddClipPlayer(asClip);
					break;
				case LiveActorClip asLiveActorClip:
					AddLiveClip(asLiveActorClip);
					break;
			}
		}

		/// <summary>
		///     Adds an entity to the World as a root node.
		/// </summary>
		public void AddEntityAsRoot(Entity entity)
		{
			if (!RootEntities.Contains(entity))
			{
				// Guids must be unique within the world. A different root instance with a guid
				// already indexed is refused.
				if (Indexer != null && Indexer.GetEntity(entity.guid) != null)
				{
					throw new Exception($"An entity with same GUID is already present in the world:" +
					                    $"{entity.name}:" +
					                    $"{entity.guid}:" +
					                    $"{GetEntityByID(entity.guid)}");
				}

				// Every entity in the hierarchy gets this world before the root is listed, so each
				// one is attached to this world as it is added.
				foreach (Entity childEntity in new AllEntitiesInHierarchyEnumerable(entity))
				{
					childEntity.SetWorld(this);
				}

				RootEntities.Add(entity);
				// Roots have no parent; any previous parent link is cut.
				entity.SetParent(null, false);
			}
		}

		/// <summary>
		/// Adds the live action.
		/// </summary>
		/// <param name="action">The action.</param>
		public void AddLiveAction(BaseLiveAction action)
		{
			if (!animation.sceneLiveActions.Contains(action))
			{
				animation.sceneLiveActions.Add(action);
			}
		}

		/// <summary>
		/// Only AnimationClip and ClipGroup are stored. Any other clip player type is ignored
		/// without error.
		/// </summary>
		public void AddClipPlayer(IClipPlayer clipPlayer)
		{
			switch (clipPlayer)
			{
				case AnimationClip asClip:
					animation.AddAnimationClip(asClip);
					break;
				case ClipGroup asGroup:
					animation.AddAnimationClipGroup(asGroup);
					break;
			}
		}

		/// <summary>
		/// Adds the live actor clip.
		/// </summary>
		/// <param name="clip">The clip.</param>
		public void AddLiveClip(LiveActorClip clip)
		{
			lock (playbacklock)
			{
				if (!animation.sceneLiveActorClips.Contains(clip))
				{
					animation.sceneLiveActorClips.Add(clip);
				}
			}
		}
		#endregion

		#endregion

		#region Find World objects by Guid

		/// <summary>
		/// Gets the clip player by Guid, regardless if in a group or not...
		/// </summary>
		/// <param name="guid"></param>
		public IClipPlayer GetClipPlayerByID(Guid guid)
		{
			// Searches top-level clips and one level into groups. The group itself matches before
			// its inner clips.
			foreach (IClipPlayer clip in animation.sceneAnimationClips)
			{
				if (clip.guid == guid)
					return clip;

				if (clip is ClipGroup groupClip)
				{
					foreach (var innerClip in groupClip.GetClips())
					{
						if (innerClip.guid == guid)
							return innerClip;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the animation clip by Guid, regardless if in a group or not...
		/// </summary>
		/// <param name="guid"></param>
		public AnimationClip GetAnimationClipByID(Guid guid) => GetTakeByID<AnimationClip>(guid);

		public ClipGroup GetClipGroupByID(Guid guid)
		{
			foreach (IClipPlayer clip in animation.sceneAnimationClips)
			{
				// Returns null when the matching guid belongs to a plain clip rather than a group.
				if (clip.guid == guid)
					return clip as ClipGroup;
			}
			return null;
		}

		public AnimationClip GetClipGroupInnerClipByID(Guid guid) => GetDependencyClip(guid);

		private AnimationClip GetDependencyClip(Guid guid)
		{
			// The cast to AnimationClip throws if the group dependency list holds another type.
			foreach (AnimationClip clip in animation.baseSceneGroupAnimationClips.Cast<AnimationClip>())
			{
				if (clip.guid == guid)
					return clip;
			}
			return null;
		}

		/// <summary>
		/// Gets the clip by Guid from the scene animations....
		/// </summary>
		/// <param name="guid"></param>
		/// <returns></returns>
		public TClip GetTakeByID<TClip>(Guid guid) where TClip : IClipPlayer
		{
			// A direct cast, so asking for the wrong clip type throws instead of returning
			// default.
			return (TClip)GetClipPlayerByID(guid);
		}

		/// <summary>
		/// Gets the live actor clip by its guid/
		/// </summary>
		public LiveActorClip GetLiveClipByID(Guid guid)
		{
			var clips = animation.sceneLiveActorClips;
			var count = clips.Count;
			for (int i = 0; i < count; i++)
			{
				var clip = clips[i];
				if (clip.guid == guid)
					return clip;
			}
			return null;
		}
		#endregion

		#region Sync World

		public void SyncCopyWithChangedIDsWithoutPipeline(World world)
		{
			// The source world is cloned and given new IDs, so merging it cannot clash with
			// existing guids. The source itself is left untouched.
			World worldCopy = WorldSerializer.Clone(world);
			worldCopy.ChangeAllIds();
			SyncWithoutPipeline(worldCopy);
		}

		public void SyncCopyWithoutPipeline(World world)
		{
			SyncWithoutPipeline(WorldSerializer.Clone(world));
		}

		public virtual void ClearWorld()
		{
			// The active clip is cleared first, so clips leave before the entities they drive are
			// dropped.
			RemoveActiveClip();

			_cachedCoilProComponent = null;

			lock (playbacklock)
			{
				foreach (var entity in RootEntities)
				{
					// Listeners hear about every root before the list is emptied, since Clear
					// raises no per-entity removal.
					onEntityRemoved?.Invoke(this, entity);
				}

				RootEntities.Clear();
				animation.Clear();
				_eventQueue.Clear();
				Indexer.Cleanup();
			}
		}

		#endregion

		#region Update

		/// <summary>
		///     Updates animation in the World
		/// </summary>
		/// <param name="time"></param>
		protected void UpdateTimeForPlayback(TimeLong time)
		{
			// Each update is timed under UPDATE_WORLD_STOPWATCH_KEY; the result is reported to
			// liveDataStatistics at the end.
			StopWatchManager.instance.BeginStopwatch(UPDATE_WORLD_STOPWATCH_KEY);
			if (activeClip == null)
			{
				// The CoilPro is looked up once per update. Clips with no Newton skip both the
				// pose and the CoilPro handling.
				bool hasCoilProInteractions = GetCoilPro() != null;
				bool hasCoilProLayer = false;

				var liveActorClips = animation.sceneLiveActorClips;
				var count = liveActorClips.Count;

		        for (var i = 0; i < count; i++)
				{
					var item = liveActorClips[i];
					NewtonComponent component = item.newton.component;
					if (component == null)
						continue;

					ActorProfileComponent actorProfileComponent = component.actorProfileComponent;
					bool isInEditProfileMode = actorProfileComponent?.IsEditProfileMode ?? false;

					HumanoidComponent humanoidComponent = component.humanoidComponent;

					// If we have Newton
					if (humanoidComponent is { })
					{
						HumanoidPoseProcessor poseProcessor = component.PoseProcessor;

						// Ignore Edit Preset/Profile otherwise apply overrides
						if (!isInEditProfileMode && !component.isCalibrationInProgress)
						{
							// Apply Changes to Pose rotations, this needs to happen before updating transform timeouts
							poseProcessor.ApplyChangesToTransformComponents();

							// Handle any pending requests to reset pose to straight
							component.CheckForResetToStraightPose();
						}

						// We need to process transform timeouts once again to dynamically blend between live data and animation if present at a time interval speciied in seconds.
						poseProcessor.UpdateTransformsTimeout(0.01f);
					}

					if (hasCoilProInteractions)
					{
						UpdateLiveActorClipWithCoilPro(item);
						// This records whether any live clip carries the CoilPro layer.
						hasCoilProLayer |= item.HasCoilProLayer();
					}

					item.SetInBackgroundState(false);
					item.PlaybackAnimationPass(time);
				}

				// If no clip carries a CoilPro layer, the CoilPro action plays its own curves, so
				// the device still moves.
				if (hasCoilProInteractions && !hasCoilProLayer)
				{
					GetCoilProLiveAction()?.PlaybackCurvesFor(GetCoilPro());
				}
			}
			else
			{
				var liveActorClips = animation.sceneLiveActorClips;
				var count = liveActorClips.Count;

		        for (int i = 0; i < count; i++)
				{
					var item = liveActorClips[i];
					// With a clip player active, live clips are marked as background and are not
					// played; only the active player advances.
					item.SetInBackgroundState(true);		
				}
				activeClip?.PlaybackAnimationPass(time);
			}

			// Retargeting runs after all playback, so custom characters copy this update's poses.
			UpdateAllRetargetedCustomCharacters();

			updateTicks = Stopwatch.GetTimestamp();

			onWorldUpdated?.Invoke(this, null);
			// Property changes are checked after onWorldUpdated, so values set by handlers are
			// reported in the same update.
			ProcessComponentPropertyChanges();
			StopwatchEntry measured = StopWatchManager.instance.EndStopwatch(UPDATE_WORLD_STOPWATCH_KEY);
			liveDataStatistics?.ReportWorldUpdate(measured.GetAverageTime(), measured.GetHitsPerSecond());

		}

		#endregion

		#region Merge

		public void MergeAnimation(IWorldOfEntities otherWorld)
		{
			// The list is captured once; names in this world are matched against the other world's
			// roots.
			var allEntities = new List<Entity>(new AllEntitiesInWorldEnumerable(this));
			int foundRoots = 0;

			foreach (var otherEntity in otherWorld.Entities)
			{
				//search in target animation scene
				var fe = allEntities.Find(e => e.name == otherEntity.name);

				//if not found, search for alternative root as child
				if (fe == null)
				{
					// A root with no name match may still match through its first child. Only the
					// first child is tried.
					if (otherEntity.childCount > 0)
					{
						var alternativeRoot = otherEntity.children[0];
						fe = allEntities.Find(e => e.name == alternativeRoot.name);

						//if exist, increase found roots
						if (fe != null)
						{
							foundRoots++;
						}
					}
				}
				//found first hierarchy root
				else
				{
					foundRoots++;
				}
			}

			//search failed.. no matching root exist
			if (foundRoots == 0)
			{
				// Throws when neither a root nor a first child matches any entity by name.
				throw new Exception("MergeAnimation failed to find any root to be merged, skip operation!");
			}

			int missingFilteredCurves = 0;

			if (otherWorld is WorldBase worldBase)
			{
				//remove missing curves
				foreach (var sceneAnimationClip in worldBase.animation.sceneAnimationClips.Cast<AnimationClip>())
				{
					foreach (var baseLayer in sceneAnimationClip.GetLayers())
					{
						if (baseLayer is BaseTimeActionLayer actionLayer)
						{
							var timeAction = actionLayer.typedAction;
							var curves = timeAction.curves.GetAllCurves();

							// A curve survives only if some root here has an animatable that
							// resolves the part of the path after its first segment. Unresolved
							// curves are removed from the incoming clip before it is added.
							foreach (var path in timeAction.baseCurves.paths)
							{
								StringUtils.SplitPath(path, out var firstPath, out var restPath);

								var inAnim = false;
								foreach (Entity entity in Entities)
								{
									//have animatable component
									var animatable = entity.GetComponentInChildren<AnimatableComponent>();
									if (animatable != null)
									{
										//animatable pat exist
										var animatablePath = animatable.ResolvePath(restPath);
										if (animatablePath != null)
										{
											inAnim = true;
											break;
										}
									}
								}

								//remove if not in anim
								if (!inAnim)
								{
									timeAction.curves.RemoveCurveIfExists(path);
									missingFilteredCurves++;
								}
							}
						}
					}
				}

				animation.AddAnimationClips(worldBase.animation.sceneAnimationClips);
			}
		}

		public void SyncWithoutPipeline(IWorldOfEntities otherWorld)
		{
			// Create a copy of all entities in another world
			var otherWorldAllEntities = new List<Entity>(new AllEntitiesInWorldEnumerable(otherWorld));
			var notInWorld = new List<Tuple<Entity, Entity>>();
			foreach (Entity otherWorldEntity in otherWorldAllEntities)
			{
				// Entities already known by guid are only paired up here. Their components are
				// synced after the loop, once all new entities are attached.
				Entity existingWorldEntity = GetEntityByID(otherWorldEntity.guid);

				if (existingWorldEntity != null)
				{
					//entity exist, just sync
					notInWorld.Add(new Tuple<Entity, Entity>(existingWorldEntity, otherWorldEntity));
				}
				else
				{
					// A new child is moved here under its existing parent. A new child whose
					// parent is also absent is skipped here, since it comes in with its root.
					if (otherWorldEntity.parent != null)
					{
						Entity otherParent = GetEntityByID(otherWorldEntity.parent.guid);

						//parent is in the world, but not the other entity
						if (otherParent != null)
						{
							//remove from the otherWorld
							otherWorldEntity.world.Remove(otherWorldEntity);

							AddEntityAsRoot(otherWorldEntity);
							otherWorldEntity.SetParent(otherParent, false);
						}
					}
					else
					{
						AddEntityAsRoot(otherWorldEntity);
					}
				}
			}

			foreach (Tuple<Entity, Entity> notInWorldItem in notInWorld)
			{
				var currentWorldEntity = notInWorldItem.Item1;
				var otherWorldEntity = notInWorldItem.Item2;

				currentWorldEntity.SyncComponents(otherWorldEntity);
			}

			if (otherWorld is WorldBase otherWorldBase)
			{
				// Clips, live actions and live clips are appended without duplicate checks. The
				// caller must not sync the same world twice.
				animation.AddAnimationClips(otherWorldBase.animation.sceneAnimationClips);
				animation.sceneLiveActions.AddRange(otherWorldBase.animation.sceneLiveActions);
				animation.sceneLiveActorClips.AddRange(otherWorldBase.animation.sceneLiveActorClips);
			}
		}

		#endregion

		#region Change IDs

		/// <summary>
		///     Replaces IDs of all included guid-object structures to ensure the world is unique (non-colliding).
		/// </summary>
		public void ChangeAllIds()
		{
			var all = new AllEntitiesInWorldEnumerable(this);
			foreach (Entity entity in all)
			{
				//Need to set world on each to rebuild the indexer cache
				entity.SetWorld(this);
				UpdateEntityId(entity, GuidFactory.GenerateUniqueGuid());

				// The component cache is rebuilt so it is keyed by the new component IDs.
				entity.CacheClearComponents();
				foreach (EntityComponent component in entity.components)
				{
					UpdateComponentId(component, GuidFactory.GenerateUniqueGuid());

					entity.CacheAddComponent(component);
				}
			}

			foreach (AnimationClip clip in animation.sceneAnimationClips)
			{
				clip.ChangeId(GuidFactory.GenerateUniqueGuid());
			}

			// Live actor clips and clips inside groups keep their IDs; only top-level clips and
			// live actions change.
			foreach (BaseAction liveAction in animation.sceneLiveActions)
			{
				liveAction.ChangeId(GuidFactory.GenerateUniqueGuid());
			}
		}

		/// <summary>
		/// Indexes the hierarchy of the given entity...
		/// </summary>
		public void IndexHierarchy(Entity entity)
		{
			Indexer?.IndexEntityHierarchy(entity);
		}

		#endregion

		public virtual void OnDeserialize()
		{
		}

		/// <summary>
		/// Continue to clean up any further fields
		/// </summary>
		public virtual void Dispose()
		{
			// The animation may be null when the world was never set up, so only it is
			// null-checked here.
			animation?.Dispose();

			_eventQueue.Clear();

			Indexer.Cleanup();
		}

		#region Playback

		[IgnoreDataMember] public IReadOnlyList<Entity> Entities => RootEntities;

		public float GetCurrentTimeSeconds()
		{
			// When a non-empty clip player is active, its playback time is reported; otherwise the
			// live input time is reported.
			return TryGetActiveClip(out _) ? lastPlaybackUpdateTime.GetSeconds() : liveInputWorldTime.GetSeconds();
		}

		public bool TryGetActiveClip(out IClipPlayer activeClip)
		{
			activeClip = this.activeClip;
			// A player with no clips counts as no active clip.
			return activeClip != null && activeClip.HasClips();
		}

		public SceneElement GetSceneElementByID(Guid guid)
		{
			// Lookup order: entity, clip group, clip, live clip, live action. The first hit wins.
			var entity = GetEntityByID(guid);
			if (entity != null)
				return entity;

			var clipGrp = GetClipGroupByID(guid);
			if (clipGrp != null)
				return clipGrp;

			var take = GetTakeByID<AnimationClip>(guid);
			if (take != null)
				return take;

			var liveClip = GetLiveClipByID(guid);
			if (liveClip != null)
				return liveClip;

			var liveAction = GetLiveActionByID(guid);
			if (liveAction != null)
				return liveAction;

			return null;
		}

		#endregion

		#region IWorld

		public Entity GetEntityByID(Guid id) => Indexer.GetEntity(id);

		public EntityComponent GetComponentByID(Guid id) => Indexer.GetComponent(id);

		public T GetComponentByID<T>(Guid id) where T : EntityComponent => (T) GetComponentByID(id);

		#endregion

		#region Dependency Management

		/// <summary>
		///     Calls ResolveReferences on everything of the world, to be called after the world has been serialized.
		/// </summary>
		public void ResolveWorldDependencies()
		{
			foreach (Entity entity in new AllEntitiesInWorldEnumerable(this))
			{
				entity.ResolveDependencies();
			}

			foreach (BaseLiveAction liveAction in animation.sceneLiveActions)
			{
				liveAction.ResolveDependencies(this);
			}

			foreach (IClipPlayer takeItem in animation.sceneAnimationClips)
			{
				foreach (AnimationClip clip in takeItem.GetClips())
				{
					clip.ResolveDependencies(this);
				}
			}

			foreach (var c in animation.sceneLiveActorClips)
			{
				c.ResolveDependencies(this);
			}

			// After loading, the clips that should drive the scene are entered: either the active
			// player or all live actor clips, never both.
			if (activeClip != null)
			{
				foreach (var clip in activeClip.GetClips())
				{
					clip.OnClipEnter();
				}
			}
			else
			{
				var liveActorClips = animation.sceneLiveActorClips;
				var count = liveActorClips.Count;
				for (int i = 0; i < count; i++)
				{
					var item = liveActorClips[i];
					item.OnClipEnter();
				}
			}
		}
		#endregion

		#region Curve Manipulations

		internal void InsertLayer(BaseClip clip, int index, BaseLayer layer, List<object> bundledCommands)
		{
			lock (playbacklock)
			{
				clip.InsertLayer(index, layer);
			}

			// Each sync entry is a path followed by its arguments. The pair must stay adjacent.
			bundledCommands.Add(
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers") +
				"#InsertAt");
			bundledCommands.Add(new object[] { index, layer });
		}

		internal void RemoveLayer(BaseClip clip, BaseLayer layer, List<object> bundledCommands)
		{
			// A layer not in the clip is ignored and adds no commands.
			var index = clip.IndexOf(layer);
			if (index < 0)
				return;

			clip.RemoveAt(index);

			bundledCommands.AddRange(new object[]
			{
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers") + "#RemoveAt",
				new object[] { index }
			});
		}

		public LiveActorClip GetLiveActorClip(NewtonComponent newtonComponent)
		{
			return animation.sceneLiveActorClips.Find(x => x.GetMainTargetNewton() == newtonComponent);
		}

		public bool TryGetLiveActorClip(NewtonComponent newtonComponent, out LiveActorClip liveActorClip)
		{
			liveActorClip = GetLiveActorClip(newtonComponent);
			return liveActorClip != null;
		}

		public LiveActorClip GetLiveActorClip(Entity entity)
		{
			return animation.sceneLiveActorClips.Find(x => x.TryGetMainTargetEntity(out var mainTargetEntity) && entity.guid == mainTargetEntity.guid);
		}

		public bool TryGetLiveActorClip(Entity entity, out LiveActorClip liveActorClip)
		{
			liveActorClip = GetLiveActorClip(entity);
			return liveActorClip != null;
		}

		public LiveActorClip GetLiveActorClip(AnimatableComponent animatableComponent, out BaseLayer usedLayer, out string ReferenceKey, bool first = true)
		{
			// With first false, the last matching layer and key are kept in the out values, but
			// the method still returns null.
			LiveActorClip clipToReturn = null;
			ReferenceKey = "";
			usedLayer = null;
			for (var index = 0; index < animation.sceneLiveActorClips.Count; index++)
			{
				var activorClip = animation.sceneLiveActorClips[index];
				for (var i = 0; i < activorClip.layers.Count; i++)
				{
					var layer = activorClip.layers[i];
					var targetAnimatable = layer.animatables.Find(x => x.target.component == animatableComponent);
					if (targetAnimatable != null)
					{
						ReferenceKey = targetAnimatable.GetKey();
						usedLayer = layer;
						if (first)
							return activorClip;
					}
				}
			}

			return clipToReturn;
		}

		/// <summary>
		/// Gets the actor clip.
		/// </summary>
		/// <param name="clipPlayer">The clip player.</param>
		/// <param name="animatableComponent">The animatable component.</param>
		/// <param name="usedLayer">The used layer.</param>
		/// <param name="ReferenceKey">The reference key.</param>
		/// <returns>ActorClip.</returns>
		public ActorClip GetActorClip(IClipPlayer clipPlayer, AnimatableComponent animatableComponent, out BaseLayer usedLayer, out string ReferenceKey)
		{
			ReferenceKey = "";
			usedLayer = null;
			foreach (var clip in clipPlayer.GetClips())
			{
				if (clip is ActorClip actorClip)
				{
					for (var i = 0; i < clip.layers.Count; i++)
					{
						var layer = clip.layers[i];
						var targetAnimatable = layer.animatables.Find(x => x.target.component == animatableComponent);
						if (targetAnimatable != null)
						{
							ReferenceKey = targetAnimatable.GetKey();
							usedLayer = layer;
							return actorClip;
						}
					}
				}
			}

			return null;
		}
		#endregion

		#region Pairing / Unpairing

		/// <summary>
		/// Gets the pairedBodyCapture component and associated Live Action from the provided Newton Component...
		/// Can be NULL if live environment is not configured or component not available...
		/// </summary>
		/// <param name="newtonComponent">The newton component.</param>
		/// <returns></returns>
		public PairedSensorhubDevice<BaseLiveInputComponent> GetPairedBodyCapture(NewtonComponent newtonComponent)
		{
			if (TryGetLiveActorClip(newtonComponent, out var liveActorClip) &&
			    liveActorClip.liveBodyCaptureAction.action is { } liveAction)
			{
				return new PairedSensorhubDevice<BaseLiveInputComponent>(liveAction, liveActorClip.pairedBodyCapture.component);
			}

			return null;
		}

		/// <summary>
		/// Gets the paired Smartglove on left hand component and associated Live Action from the provided Newton Component...
		/// Can be NULL if live environment is not configured or component not available...
		/// </summary>
		/// <param name="newtonComponent">The newton component.</param>
		/// <returns></returns>
		public PairedSensorhubDevice<SmartglovesComponent> GetPairedSmartgloveLeft(NewtonComponent newtonComponent)
		{
			if (TryGetLiveActorClip(newtonComponent, out var liveActorClip) &&
			    liveActorClip.liveSmartgloveLeftAction.action is { } liveAction)
			{
				return new PairedSensorhubDevice<SmartglovesComponent>(liveAction, liveActorClip.pairedSmartgloveLeft.component);
			}

			return null;
		}

		/// <summary>
		/// Gets the paired Smartglove on right hand component and associated Live Action from the provided Newton Component...
		/// Can be NULL if live environment is not configured or component not available...
		/// </summary>
		/// <param name="newtonComponent">The newton component.</param>
		/// <returns></returns>
		public PairedSensorhubDevice<SmartglovesComponent> GetPairedSmartgloveRight(NewtonComponent newtonComponent)

		{
			if (TryGetLiveActorClip(newtonComponent, out var liveActorClip) &&
			    liveActorClip.liveSmartgloveRightAction.action is { } liveAction)
			{
				return new PairedSensorhubDevice<SmartglovesComponent>(liveAction, liveActorClip.pairedSmartgloveRight.component);
			}

			return null;
		}

		/// <summary>
		/// Gets the paired Face component and associated Live Action from the provided Newton Component...
		/// Can be NULL if live environment is not configured or component not available...
		/// </summary>
		/// <param name="newtonComponent">The newton component.</param>
		/// <returns></returns>
		public PairedSensorhubDevice<FaceCaptureComponent> GetPairedFaceCapture(NewtonComponent newtonComponent)

		{
			if (TryGetLiveActorClip(newtonComponent, out var liveActorClip) &&
			    liveActorClip.liveFaceCaptureAction.action is { } liveAction)
			{
				return new PairedSensorhubDevice<FaceCaptureComponent>(liveAction, liveActorClip.pairedFaceCapture.component);
			}

			return null;
		}

		/// <summary>
		/// Gets the paired CoilPro component and associated Live Action from the provided Newton Component...
		/// Can be NULL if live environment is not configured or component not available...
		/// </summary>
		/// <param name="newtonComponent">The newton component.</param>
		/// <returns></returns>
		public PairedSensorhubDevice<CoilProComponent> GetPairedCoilPro(NewtonComponent newtonComponent)
		{
			if (TryGetLiveActorClip(newtonComponent, out var liveActorClip) &&
			    liveActorClip.LiveCoilProAction.action is { } liveAction)
			{
				return new PairedSensorhubDevice<CoilProComponent>(liveAction, liveActorClip.PairedCoilPro.component);
			}

			return null;
		}

		/// <summary>
		///     Pair newtonComponent with Smartglove. This creates a LiveActorClip refering to
		///     the given SmartglovesComponent and filter its output only to the given NewtonComponent
		/// </summary>
		/// <param name="newtonComponent"></param>
		/// <param name="smartglovesComponent"></param>
		/// <returns></returns>
		internal bool PairNewtonWithSmartglove(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent)
		{
			return PairNewtonWithSmartglove(newtonComponent, smartglovesComponent, out _);
		}

		internal bool PairNewtonWithSmartglove(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent,
			out List<object> bundledCommands)
		{
			// The event is reset while pairing runs, so anyone waiting on it blocks until the
			// pairing finishes or fails.
			devicePairingEvent.Reset();
			try
			{
				PairNewtonWithSmartgloveInternal(newtonComponent, smartglovesComponent, out bundledCommands);
			}
			catch (Exception)
			{
				devicePairingEvent.Set();
				throw;
			}

			devicePairingEvent.Set();
			return true;
		}

		private bool PairNewtonWithSmartgloveInternal(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();

			if (newtonComponent == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:{nameof(PairNewtonWithSmartglove)}: Given NewtonComponent cannot be null.");

			if (smartglovesComponent == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:{nameof(PairNewtonWithSmartglove)}: Given SmartsuitProComponent cannot be null.");

			var liveAction = (SmartgloveLiveAction) FindLiveActionFor(smartglovesComponent.entity.GetComponent<AnimatableComponent>());
			if (liveAction == null)
			{
				throw new PairInputDeviceException(
					$"{nameof(WorldBase)}:{nameof(PairNewtonWithSmartglove)}: Unable to find live action for {nameof(SmartglovesComponent)} with GUID: {smartglovesComponent.guid} ({FindLiveActionFor(smartglovesComponent.entity.GetComponent<AnimatableComponent>())})");
			}

			// Pairing a real Newton first detaches the device from its ghost, so the checks below
			// do not see the ghost's clip as a conflict.
			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				UnpairGhostFromInput(smartglovesComponent);
			}

			LiveActorClip clipWithOtherDevice = null;
			foreach (var liveActorClip in animation.sceneLiveActorClips)
			{
				// The glove side picks which slot is compared. Pairing to the Newton it is already
				// on returns true and makes no change.
				if (smartglovesComponent.IsRight && liveActorClip.pairedSmartgloveRight.component == smartglovesComponent ||
				    !smartglovesComponent.IsRight && liveActorClip.pairedSmartgloveLeft.component == smartglovesComponent)
				{
					//we don't allow to double pair - trying to pair always to the same device is ok..
					if (liveActorClip.newton.component == newtonComponent)
					{
						return true;
					}

					//device in use with another actor
					clipWithOtherDevice = liveActorClip;
				}
			}

			//found already paired smartglove - perform unpairing before 
			if (clipWithOtherDevice != null)
			{
				throw new PairInputDeviceException(
					$"{nameof(WorldBase)}:{nameof(PairNewtonWithSmartglove)}: Please unpair the Smartglove before pairing to another actor.");
			}

			//check if actor is already paired to a Smartglove
			var targetClip = GetLiveActorClip(newtonComponent);
			if (targetClip != null)
			{
				//we don't allow to double pair - trying to pair always to the same device is ok..
				if (smartglovesComponent.IsRight && targetClip.pairedSmartgloveRight.component == smartglovesComponent ||
				    !smartglovesComponent.IsRight && targetClip.pairedSmartgloveLeft.component == smartglovesComponent)
				{
					return true;
				}

				//Actor is already paired with Smartglove, so need to surface Unpair issue!
				if (smartglovesComponent.IsRight && targetClip.pairedSmartgloveRight.component != null ||
				    !smartglovesComponent.IsRight && targetClip.pairedSmartgloveLeft.component != null)
				{
					throw new PairInputDeviceException(
						$"{nameof(WorldBase)}:{nameof(PairNewtonWithSmartglove)}: Please unpair the already paired Smartglove before pairing another input.");
				}
			}
			else
			{
				//the given actor is not paired with any input - create a new clip
				if (!newtonComponent.IsUnpairedLiveInputGhost())
					throw new PairInputDeviceException($"{nameof(WorldBase)}:{nameof(PairNewtonWithSmartglove)}: Unable to find {nameof(LiveActorClip)} for given actor.");

				targetClip = new LiveActorClip(newtonComponent) {name = $"Live Clip ({newtonComponent.entity.name})"};

				AddLiveClip(targetClip);
			}

			//ok pair and configure clip
			targetClip.SetSmartglovesReferences(smartglovesComponent, liveAction, bundledCommands);

			//finalize configuration of the live take
			var liveLayer = new LiveTimeActionReferenceLayer();
			liveLayer.reference.SetAction(liveAction);
			liveLayer.SetMainTarget(newtonComponent.animatableComponent, bundledCommands);

			//insert this live take here
			int order;
			lock (playbacklock)
			{
				// The order is clamped to the layer count, so inserting can never run past the
				// end.
				order = targetClip.CalculateSmartgloveLayerOrder(smartglovesComponent);

				//limit animation to be inserted at max of layers
				order = Math.Min(order, targetClip.layers.Count);

				targetClip.InsertLayer(order, liveLayer, bundledCommands);
			}

			//create ghost if user does not want to assign a real newton...
			var pairWithKeyName = newtonComponent.IsUnpairedLiveInputGhost() ? "Smartglove_GHOST" : "Smartglove";

			//the actual component that will be bound to live action
			var otherPairKeyName = !newtonComponent.IsUnpairedLiveInputGhost() ? "Smartglove_GHOST" : "Smartglove";

			// The layer target is bound to the glove's animatable. The key names swap for ghosts,
			// so constraints are keyed for the side actually in use.
			liveLayer.GetAnimatableTarget(smartglovesComponent.animatableKey).target.component = smartglovesComponent.entity.GetComponent<AnimatableComponent>();

			liveAction.CheckConstraintsOnPair(pairWithKeyName, otherPairKeyName, targetClip, smartglovesComponent, newtonComponent, bundledCommands);

			// Establish initial parenting relation when paired with a newton component
			SmartGlovesNewtonRelations.SetSmartglovesHorizontalAlignment(newtonComponent, targetClip, newtonComponent.IsUnpairedLiveInputGhost() ? null : bundledCommands);

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				// CoilPro pairing, cache preparation and the pair event only apply to real
				// Newtons. Ghost pairing stays silent.
				UpdateLiveActorClipPairingWithCoilPro(targetClip, bundledCommands);

				if (newtonComponent.TryGetPairedBodyCapture(out var pairedBodyCapture, false, false))
				{
					TaskHelper.FireAndForgetExecute(pairedBodyCapture.liveAction.PrepareRecordingFrameCacheAsync(true));
				}

				TaskHelper.FireAndForgetExecute(liveAction.PrepareRecordingFrameCacheAsync(false));
				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(true, targetClip, liveAction));
			}

			// Every glove pairing, ghost or real, marks the Newton as needing calibration.
			newtonComponent.SetNewtonNeedsCalibration();
			return true;
		}

		internal bool UnpairNewtonFromLeftSmartglove(NewtonComponent newtonComponent)
		{
			return UnpairNewtonFromLeftSmartglove(newtonComponent, out _);
		}

		internal bool UnpairNewtonFromLeftSmartglove(NewtonComponent newtonComponent, out List<object> bundledCommands)
		{
			return UnpairNewtonFromSmartglove(newtonComponent, false, out bundledCommands);
		}

		internal bool UnpairNewtonFromRightSmartglove(NewtonComponent newtonComponent)
		{
			return UnpairNewtonFromRightSmartglove(newtonComponent, out _);
		}

		internal bool UnpairNewtonFromRightSmartglove(NewtonComponent newtonComponent, out List<object> bundledCommands)
		{
			return UnpairNewtonFromSmartglove(newtonComponent, true, out bundledCommands);
		}

		private bool UnpairNewtonFromSmartglove(NewtonComponent newtonComponent, bool isRight, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();

			var targetClip = animation.sceneLiveActorClips.Find(x => x.newton.component == newtonComponent);

			//no clip / no paired device
			if (targetClip == null)
				throw new ArgumentNullException($"{nameof(WorldBase)}:{nameof(UnpairNewtonFromSmartglove)}({isRight}): {nameof(NewtonComponent)} is not paired with any device.");

			var smartglove = isRight ? targetClip.pairedSmartgloveRight : targetClip.pairedSmartgloveLeft;
			if (smartglove.component == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:{nameof(UnpairNewtonFromSmartglove)}({isRight}): {nameof(NewtonComponent)} is not paired with any such Smartglove.");

			var liveAction = isRight ? targetClip.liveSmartgloveRightAction : targetClip.liveSmartgloveLeftAction;
			int order = -1;
			// Only the reference layer is cleared and its index noted. The layer itself is removed
			// under the lock below.
			for (int i = 0; i < targetClip.GetLayers().Count; ++i)
			{
				var layer = targetClip.GetLayers()[i];

				if (layer.action is SmartgloveLiveAction asLive && asLive == liveAction.action)
				{
					(layer as LiveTimeActionReferenceLayer).reference.SetAction(null);

					bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "layers", i, "reference"));
					bundledCommands.Add(new object[1]);
					order = i;
					break;
				}
			}

			if (order < 0)
				throw new PairInputDeviceException(
					$"{nameof(WorldBase)}:{nameof(UnpairNewtonFromSmartglove)}({isRight}): {nameof(NewtonComponent)} is not paired with any such Smartglove.");

			var targetSmartglove = smartglove.component; //we need SmartsuitProComponent later
			SmartgloveLiveAction originalAction;
			lock (playbacklock)
			{
				//first unpair reference 
				targetClip.RemoveAt(order);

				//and then remove live snapshot and constrains
				smartglove.component = null;

				// The action is captured before it is cleared, because it is still needed to free
				// the cache and for the event.
				originalAction = liveAction.action;
				liveAction.SetAction(null);
			}

			bundledCommands.AddRange(new object[]
			{
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "layers") + "#RemoveAt",
				new object[] { order },
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, isRight ? "pairedSmartgloveRight" : "pairedSmartgloveLeft"),
				new object[1],
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, isRight ? "liveSmartgloveRightAction" : "liveSmartgloveLeftAction"),
				new object[1]
			});

			// CoilPro data needs both gloves. If either is unpaired, the CoilPro references and
			// layer are dropped.
			if (!targetClip.pairedSmartgloveLeft.IsValid || !targetClip.pairedSmartgloveRight.IsValid)
			{
				//collected data recorded in CoilPro animation becomes useless when any of smartgloves become unpaired ... CoilPro needs update and should not be recorded until both smartgloves are paired again
				targetClip.SetCoilProReferences(null, null, bundledCommands);
				targetClip.RemoveCoilProLayer(bundledCommands);
			}

			// unpair glove, but no other glove exists
			if (!targetClip.HasAnyLiveDeviceLayers())
			{
				//and remove clip and newton (if ghost)
				if (newtonComponent.IsUnpairedLiveInputGhost())
				{
					// When a ghost loses its last device, its clip is deleted, so all sync entries
					// are dropped rather than sending a partial set.
					bundledCommands.Clear(); // better to have no request that half of requests

					//remove clip
					targetClip.newton.component = null;

					//remove clip from scene
					Remove(targetClip);
				}
			}

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				// After a real Newton releases the glove, it goes back to its ghost.
				PairGhostWithInput(targetSmartglove);

				// Notify the Smartgloves actions that they are not recording any more
				originalAction.FreeRecordingFrameCache();

				newtonComponent.RequestResetToStraightPose();

				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(false, targetClip, originalAction));
			}

			return true;
		}

		/// <summary>
		///     Pair newtonComponent with FaceInput. This creates a LiveActorClip refering to
		///     the given FaceCaptureComponent and filter its output only to the given NewtonComponent
		/// </summary>
		/// <param name="newtonComponent"></param>
		/// <param name="faceCaptureComponent"></param>
		/// <returns></returns>
		internal bool PairNewtonWithFaceCapture(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent)
		{
			return PairNewtonWithFaceCapture(newtonComponent, faceCaptureComponent, out _);
		}

		internal bool PairNewtonWithFaceCapture(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent, out List<object> bundledCommands)
		{
			devicePairingEvent.Reset();
			try
			{
				PairNewtonWithFaceCaptureInternal(newtonComponent, faceCaptureComponent, out bundledCommands);
			}
			catch (Exception)
			{
				devicePairingEvent.Set();
				throw;
			}

			devicePairingEvent.Set();
			return true;
		}

		private bool PairNewtonWithFaceCaptureInternal(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();

			if (newtonComponent == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:PairNewtonWithFaceInput: Given NewtonComponent cannot be null.");

			if (faceCaptureComponent == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:PairNewtonWithFaceInput: Given SmartsuitProComponent cannot be null.");

			var liveAction = FindLiveActionFor<FaceCaptureLiveAction>(faceCaptureComponent.entity.GetComponent<AnimatableComponent>());
			if (liveAction == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:PairNewtonWithFaceInput: Unable to find live action for SmartsuitProComponent with GUID: {faceCaptureComponent.guid} ({FindLiveActionFor(faceCaptureComponent.entity.GetComponent<AnimatableComponent>())})");

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				UnpairGhostFromInput(faceCaptureComponent);
			}

			LiveActorClip clipWithOtherDevice = null;
			foreach (var activeClip in animation.sceneLiveActorClips)
			{
				if (activeClip.pairedFaceCapture.component == faceCaptureComponent)
				{
					//we don't allow to double pair - trying to pair always to the same device is ok..
					if (activeClip.newton.component == newtonComponent)
					{
						return true;
					}

					//found already paired faceCap - mark it to be unpaired if user agrees (because he tries to pair to existing actor)
					clipWithOtherDevice = activeClip;
				}
			}

			if (clipWithOtherDevice != null)
				throw new PairInputDeviceException(
					$"{nameof(WorldBase)}:PairNewtonWithFaceInput: Please unpair the Face Input before pairing to another actor.");

			//check if actors exists..
			var targetClip = GetLiveActorClip(newtonComponent);

			//check if this actor is already paired to fac cap
			if (targetClip != null)
			{
				//we don't allow to double pair - trying to pair always to the same device is ok..
				if (targetClip.pairedFaceCapture.component == faceCaptureComponent)
				{
					return true;
				}

				//Actor is already paired with FaceInput, so need to surface Unpair issue!
				if (targetClip.pairedFaceCapture.component != null)
				{
					throw new PairInputDeviceException(
						$"{nameof(WorldBase)}:PairNewtonWithFaceInput: Please unpair the existing paired Face input before pairing to another input.");
				}
			}
			else
			{
				//the given actor is not paired with any input - create a new clip

				//throw if not ghost... it's because the given Newton was deleted...untracked...
				if (!newtonComponent.IsUnpairedLiveInputGhost())
					throw new PairInputDeviceException(
						$"{nameof(WorldBase)}:PairNewtonWithFaceInput: {nameof(LiveActorClip)} cannot be found for given actor.");

				targetClip = new LiveActorClip(newtonComponent) {name = $"Live Clip ({newtonComponent.entity.name})"};

				AddLiveClip(targetClip);
			}

			//ok pair and configure clip
			targetClip.SetFaceCaptureReferences(faceCaptureComponent, liveAction, bundledCommands);

			//finalize configuration of the live take
			var liveLayer = new LiveTimeActionReferenceLayer();
			liveLayer.reference.SetAction(liveAction);
			liveLayer.SetMainTarget(newtonComponent.animatableComponent, bundledCommands);

			//insert this live take here
			int order;
			lock (playbacklock)
			{
				// The order is clamped to the layer count before inserting.
				order = targetClip.CalculateFaceCaptureLayerOrder();

				//limit animation to be inserted at max of layers
				order = Math.Min(order, targetClip.layers.Count);

				targetClip.InsertLayer(order, liveLayer, bundledCommands);
			}

			//create ghost if user does not want  to assign a real newton...
			var pairWithKeyName = newtonComponent.IsUnpairedLiveInputGhost() ? "FaceCaptureKey_GHOST" : "FaceCaptureKey";

			//the actual component that will be bound to live action 			
			var otherPairKeyName = !newtonComponent.IsUnpairedLiveInputGhost() ? "FaceCaptureKey_GHOST" : "FaceCaptureKey";

			liveLayer.GetAnimatableTarget(faceCaptureComponent.animatableKey).target.component = faceCaptureComponent.entity.GetComponent<AnimatableComponent>();

			liveAction.CheckConstraintsOnPair(pairWithKeyName, otherPairKeyName, targetClip, faceCaptureComponent, newtonComponent, bundledCommands);

			// Since face data only relates to the face we don't need to establish any other initial transform alignment relationships

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				TaskHelper.FireAndForgetExecute(liveAction.PrepareRecordingFrameCacheAsync(false));
				newtonComponent.RequestResetToStraightPose();

				// Face visibility is only changed when it differs from the wanted state.
				if (!newtonComponent.GetShowNewtonFace()) newtonComponent.SetShowNewtonFace(true);

				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(true, targetClip, liveAction));
			}

			return true;
		}

		internal bool UnpairNewtonFromFaceCapture(NewtonComponent newtonComponent)
		{
			return UnpairNewtonFromFaceCapture(newtonComponent, out _);
		}

		internal bool UnpairNewtonFromFaceCapture(NewtonComponent newtonComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();

			//find newton
			var targetClip = animation.sceneLiveActorClips.Find(x => x.newton.component == newtonComponent);

			if (targetClip == null)
				throw new ArgumentNullException($"{nameof(WorldBase)}:UnpairNewtonFromFaceInput: {nameof(NewtonComponent)} is not paired with any device.");

			if (targetClip.pairedFaceCapture.component == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:UnpairNewtonFromFaceInput: {nameof(NewtonComponent)} is not paired with any Face input.");

			int order = -1;
			for (int i = 0; i < targetClip.GetLayers().Count; ++i)
			{
				var layer = targetClip.GetLayers()[i];

				if (layer.action is FaceCaptureLiveAction asLive && asLive == targetClip.liveFaceCaptureAction.action)
				{
					(layer as LiveTimeActionReferenceLayer).reference.SetAction(null);

					bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "layers", i, "reference"));
					bundledCommands.Add(new object[1]);
					order = i;
					break;
				}
			}

			if (order < 0)
				throw new PairInputDeviceException(
					$"{nameof(WorldBase)}:UnpairNewtonFromFaceInput: {nameof(NewtonComponent)} is not paired with any Face input.");

			var targetFace = targetClip.pairedFaceCapture.component; //we need FaceCaptureComponent later

			//first unpair reference
			targetClip.RemoveAt(order);

			//and then remove live snapshot and constrains
			targetClip.pairedFaceCapture.component = null;
			var originalAction = targetClip.liveFaceCaptureAction.action;
			targetClip.liveFaceCaptureAction.SetAction(null);

			bundledCommands.AddRange(new object[]
			{
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "layers") + "#RemoveAt",
				new object[] { order },
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "pairedFaceCapture"),
				new object[1],
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "liveFaceCaptureAction"),
				new object[1]
			});

			// unpair face input, but no other input exists
			if (!targetClip.HasAnyLiveDeviceLayers())
			{
				//and remove clip and newton (if ghost)
				if (newtonComponent.IsUnpairedLiveInputGhost())
				{
					// Drops the 8 entries added so far: the reference pair and the three removal
					// pairs. The ghost's clip is deleted, so they would be meaningless.
					bundledCommands.RemoveRange(0, 8); // better to have no request that half of requests

					//remove clip
					targetClip.newton.component = null;

					//remove clip from scene
					Remove(targetClip);
				}
			}

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				PairGhostWithInput(targetFace);
			}

			// send update event if user wants to...
			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				originalAction.FreeRecordingFrameCache();

				if (newtonComponent.GetShowNewtonFace()) newtonComponent.SetShowNewtonFace(false);
				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(false, targetClip, originalAction));
			}


			return true;
		}

		#region Body Capture

		/// <summary>
		///     Pair newtonComponent with bodyCapture. This creates a LiveActorClip refering to
		///     the given LiveInputComponent and filter its output only to the given newtonComponent
		/// </summary>
		public bool PairNewtonWithBodyCapture(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent)
		{
			return PairNewtonWithBodyCapture(newtonComponent, liveInputComponent, out _);
		}

		public bool PairNewtonWithBodyCapture(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent,
			out List<object> bundledCommands)
		{
			// Unlike the glove and face paths, a finally block sets the event here. It ends up set
			// on both success and failure.
			devicePairingEvent.Reset();
			try
			{
				PairNewtonWithBodyCaptureInternal(newtonComponent, liveInputComponent, out bundledCommands);
			}
			finally
			{
				devicePairingEvent.Set();
			}

			return true;
		}

		private bool PairNewtonWithBodyCaptureInternal(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();

			if (newtonComponent == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:{nameof(PairNewtonWithBodyCapture)}: Given NewtonComponent cannot be null.");

			if (liveInputComponent == null)
				throw new ArgumentNullException(
					$"{nameof(WorldBase)}:{nameof(PairNewtonWithBodyCapture)}: Given LiveInputComponent cannot be null.");

			var liveAction = FindLiveActionFor<BaseLiveAction>(liveInputComponent.entity.GetComponent<AnimatableComponent>())
			                 ?? throw new PairInputDeviceException(
				                 $"{nameof(WorldBase)}:{nameof(PairNewtonWithBodyCapture)}: Unable to find live action for LiveInputComponent with GUID: {liveInputComponent.guid} ({FindLiveActionFor(liveInputComponent.entity.GetComponent<AnimatableComponent>())})");

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				UnpairGhostFromInput(liveInputComponent);
			}

			LiveActorClip clipWithOtherDevice = null;
			foreach (var liveActorClip in animation.sceneLiveActorClips)
			{
				if (liveActorClip.pairedBodyCapture.component == liveInputComponent)
				{
					//we don't allow to double pair - trying to pair always to the same device is ok..
					if (liveActorClip.newton.component == newtonComponent)
					{
						return true;
					}

					//found already paired body capture - it is in use with another actor
					clipWithOtherDevice = liveActorClip;
				}
			}

			if (clipWithOtherDevice != null)
				throw new PairInputDeviceException(
					$"{nameof(WorldBase)}:{nameof(PairNewtonWithBodyCapture)}: Please unpair the Body Input before pairing to another actor.");

			//check if actors exists..
			var targetClip = GetLiveActorClip(newtonComponent);

			//check if this actor is already paired to a body capture
			if (targetClip != null)
			{
				//we don't allow to double pair - trying to pair always to the same device is ok..
				if (targetClip.pairedBodyCapture.component == liveInputComponent)
				{
					return true;
				}

				//Actor is already paired with bodyCapture, so need to surface Unpair issue!
				if (targetClip.pairedBodyCapture.component != null)
				{
					throw new PairInputDeviceException(
						$"{nameof(WorldBase)}:{nameof(PairNewtonWithBodyCapture)}: Please unpair the existing paired Body input before pairing to another input.");
				}
			}
			else
			{
				//the given actor is not paired with any input - create a new clip
				if (!newtonComponent.IsUnpairedLiveInputGhost())
					throw new PairInputDeviceException(
						$"{nameof(WorldBase)}:{nameof(PairNewtonWithBodyCapture)}: {nameof(LiveActorClip)} cannot be found for given actor.");

				targetClip = new LiveActorClip(newtonComponent) {name = $"Live Clip ({newtonComponent.entity.name})"};

				AddLiveClip(targetClip);
			}

			//ok pair and configure clip
			targetClip.SetBodyCaptureReferences(liveInputComponent, liveAction, bundledCommands);

			//finalize configuration of the live take
			var liveLayer = new LiveTimeActionReferenceLayer();
			liveLayer.reference.SetAction(liveAction);
			liveLayer.SetMainTarget(newtonComponent.animatableComponent, bundledCommands);

			//insert this live take here
			int order = targetClip.CalculateBodyLayerOrder();
			lock (playbacklock)
			{
				targetClip.InsertLayer(order, liveLayer, bundledCommands);
			}

			//create ghost if user does not want  to assign a real newton...
			var animatableKey = liveInputComponent.animatableKey;
			var pairWithKeyName = newtonComponent.IsUnpairedLiveInputGhost() ? $"{animatableKey}_GHOST" : animatableKey;

			//the actual component that will be bound to live action 			
			var otherPairKeyName = !newtonComponent.IsUnpairedLiveInputGhost() ? $"{animatableKey}_GHOST" : animatableKey;

			liveLayer.GetAnimatableTarget(animatableKey).target.component = liveInputComponent.entity.GetComponent<AnimatableComponent>();

			liveAction.CheckConstraintsOnPair(pairWithKeyName, otherPairKeyName, targetClip, liveInputComponent, newtonComponent, bundledCommands);

			SmartGlovesNewtonRelations.SetSmartglovesHorizontalAlignment(newtonComponent, targetClip, newtonComponent.IsUnpairedLiveInputGhost() ? null : bundledCommands);

			var smartsuitProLiveAction = liveAction as SmartsuitProLiveAction;
			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				TaskHelper.FireAndForgetExecute(liveAction.PrepareRecordingFrameCacheAsync(false));

				newtonComponent.RequestResetToStraightPose();

				smartsuitProLiveAction?.TryToRunSolver();

				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(true, targetClip, liveAction));
			}

			if (smartsuitProLiveAction != null)
				newtonComponent.SetNewtonNeedsCalibration();

			return true;
		}

		internal bool UnpairNewtonFromBodyCapture(NewtonComponent newtonComponent)
		{
			return UnpairNewtonFromBodyCapture(newtonComponent, out _);
		}

		internal bool UnpairNewtonFromBodyCapture(NewtonComponent newtonComponent, out List<object> bundledCommands)
		{
			bundledCommands = new List<object>();

			//find newton
			var targetClip = animation.sceneLiveActorClips.Find(x => x.newton.component == newtonComponent) ?? throw new ArgumentNullException($"{nameof(WorldBase)}:{nameof(UnpairNewtonFromBodyCapture)}: {nameof(NewtonComponent)} is not paired with any device.");
			var bodyCapture = targetClip.pairedBodyCapture.component ?? throw new ArgumentNullException($"{nameof(WorldBase)}:{nameof(UnpairNewtonFromBodyCapture)}: {nameof(NewtonComponent)} is not paired with any Body Capture.");

			int order = -1;
			for (int i = 0; i < targetClip.GetLayers().Count; ++i)
			{
				var layer = targetClip.GetLayers()[i];

				if (layer.action is BodyCaptureLiveAction asLive)
				{
					// Any body capture layer matches, and its paired Newton reference is cleared
					// before the layer reference.
					asLive.pairedNewtonReference.component = null;

					(layer as LiveTimeActionReferenceLayer).reference.SetAction(null);

					bundledCommands.AddRange(new object[]
					{
						ExposedPropertyFactory.BuildUniquePropertyTargetPath(asLive, "pairedNewtonReference"),
						new object[1],
						ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "layers", i, "reference"),
						new object[1],
					});

					order = i;
					break;
				}
			}

			if (order < 0)
				throw new PairInputDeviceException($"{nameof(WorldBase)}:{nameof(UnpairNewtonFromBodyCapture)}: {nameof(NewtonComponent)} is not paired with any Smartsuit Pro.");

			var liveAction = targetClip.liveBodyCaptureAction.action;
			lock (playbacklock)
			{
				//first unpair reference
				targetClip.RemoveAt(order);

				//and then remove waypoints and constrains
				targetClip.pairedBodyCapture.component = null;
				targetClip.liveBodyCaptureAction.SetAction(null);
			}

			bundledCommands.AddRange(new object[]
			{
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "layers") + "#RemoveAt",
				new object[] { order },
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "pairedBodyCapture"),
				new object[1],
				ExposedPropertyFactory.BuildUniquePropertyTargetPath(targetClip, "liveBodyCaptureAction"),
				new object[1]
			});

			// unpair body capture, but no other input exists
			if (!targetClip.HasAnyLiveDeviceLayers())
			{
				//and remove clip and newton (if ghost)
				if (newtonComponent.IsUnpairedLiveInputGhost())
				{
					// Keeps the first 2 entries, the Newton reference reset, and drops the
					// following 8 once the ghost clip is deleted.
					bundledCommands.RemoveRange(2, 8); // better to have no request that half of requests

					//remove clip
					targetClip.newton.component = null;

					//remove clip from scene
					Remove(targetClip);
				}
			}

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				newtonComponent.RequestResetToStraightPose();
				PairGhostWithInput(bodyCapture);
			}

			SmartGlovesNewtonRelations.SetSmartglovesHorizontalAlignment(newtonComponent, targetClip, newtonComponent.IsUnpairedLiveInputGhost() ? null : bundledCommands);

			if (!newtonComponent.IsUnpairedLiveInputGhost())
			{
				// sync to other side to stop... do it before live takes get deleted...
				liveAction.FreeRecordingFrameCache();

				onPairStatusUpdated?.Invoke(this, new PairStatusEventArgs(false, targetClip, liveAction));
			}

			return true;
		}
		#endregion


		/// <summary>
		/// Determines whether given live action is already manually paired in an existing Live Actor Clip
		/// </summary>
		/// <param name="liveAction">The live action.</param>
		/// <returns></returns>
		public bool IsLiveActionManuallyPaired(BaseLiveAction liveAction)
		{
			return IsLiveActionManuallyPaired(liveAction, out _);
		}


		/// <summary>
		/// Determines whether given live action is already manually paired in an existing Live Actor Clip.
		/// Also resurfaces the Newton component paired to the live action on out parameter...
		/// </summary>
		/// <param name="liveAction">The live action.</param>
		/// <param name="newtonComponent">The newton component paired to this action or NULL.</param>
		/// <returns></returns>
		public bool IsLiveActionManuallyPaired(BaseLiveAction liveAction, out NewtonComponent newtonComponent)
		{
			// Pairings held by ghosts do not count as manual. A clip with a null Newton would
			// throw in this predicate.
			var targetActorClip = animation.sceneLiveActorClips.Find(x => x.IsLiveActionPaired(liveAction) && !x.newton.component.IsUnpairedLiveInputGhost());
			newtonComponent = targetActorClip?.newton.component;
			return newtonComponent != null;
		}

		/// <summary>
		/// Gets the list of live product I ds.
		/// </summary>
		/// <returns>List&lt;System.String&gt;.</returns>
		public List<string> GetListOfLiveProductIDs()
		{
			var list = new List<string>();
			foreach (var item in _baseLiveActionProductDictionary)
			{
				list.Add(item.Value.FriendlyName);
			}

			return list;
		}

		/// <summary>
		/// Tries to get the clip for the given animatable component for all active clips...
		/// Can be a standard clip or live actor clip
		/// </summary>
		/// <param name="animatableComponent">The animatable component.</param>
		/// <param name="clip">The clip.</param>
		/// <returns></returns>
		public bool TryGetActiveClipForMainTarget(AnimatableComponent animatableComponent, out IClip clip)
		{
			if (activeClip != null)
			{
				foreach (var c in activeClip.GetClips())
				{
					if (c.mainTarget.component == animatableComponent)
					{
						clip = c;
						return true;
					}
				}
			}
			else
			{
				foreach (var c in animation.sceneLiveActorClips)
				{
					if (c.mainTarget.component == animatableComponent)
					{
						clip = c;
						return true;
					}
				}
			}

			clip = null;
			return false;
		}
		#endregion

		internal void CallSyncInit(Entity syncedRootEntity, BaseLiveAction liveAction)
		{
			// With no subscribers, the ghost setup below is skipped as well.
			if (onLiveInput is null)
				return;

			InvokeLiveInputAndWait(syncedRootEntity, liveAction);

			if ((liveAction is GenericLiveAction) == false)
				AddGhostOnInputConnected(syncedRootEntity, liveAction);
		}

		#region Ghost Visibilities

		/// <summary>
		///     Create new Ghost Newton instance when DataReceiver is connected
		/// </summary>
		private void AddGhostOnInputConnected(Entity syncedRootEntity, BaseLiveAction liveAction,
			EntityVisibilityState initialState = EntityVisibilityState.GHOST)
		{
			// An existing ghost for this device ID is reused, so a reconnect does not create a
			// duplicate.
			Entity ghostEntity = RootEntities.Find(e => e.TryGetComponent(out GhostComponent ghostComponent) &&
			                                            ghostComponent.UserProductID == liveAction.DeviceID);

			switch (liveAction)
			{
				case BodyCaptureLiveAction _:
				{
					BaseLiveInputComponent bodyCaptureComponent = syncedRootEntity.GetComponentWithInterface<BaseLiveInputComponent>();
					if (ghostEntity == null)
						ghostEntity = EntityFactory.CreateBodyCaptureGhost(liveAction.name + " Ghost", bodyCaptureComponent, initialState);
					AddGhostToDictionaries(liveAction, bodyCaptureComponent, ghostEntity);
					// A ghost only takes the device if no real Newton already holds it.
					if (!IsLiveActionManuallyPaired(liveAction))
					{
						PairNewtonWithBodyCapture(ghostEntity.GetComponent<NewtonComponent>(), bodyCaptureComponent);
					}

					break;
				}
				case SmartgloveLiveAction _:
				{
					SmartglovesComponent smartglovesComponent = syncedRootEntity.GetComponent<SmartglovesComponent>();
					if (ghostEntity == null)
						ghostEntity = EntityFactory.CreateSmartglovesGhost(liveAction.name + " Ghost", smartglovesComponent, initialState);
					AddGhostToDictionaries(liveAction, smartglovesComponent, ghostEntity);
					if (!IsLiveActionManuallyPaired(liveAction))
					{
						PairNewtonWithSmartglove(ghostEntity.GetComponent<NewtonComponent>(), smartglovesComponent);
					}

					break;
				}
				case FaceCaptureLiveAction _:
				{
					FaceCaptureComponent faceCaptureComponent = syncedRootEntity.GetComponent<FaceCaptureComponent>();
					if (ghostEntity == null)
						ghostEntity =
							EntityFactory.CreateFaceCaptureGhost(liveAction.name + " Ghost", faceCaptureComponent, initialState);
					AddGhostToDictionaries(liveAction, faceCaptureComponent, ghostEntity);
					if (!IsLiveActionManuallyPaired(liveAction))
					{
						PairNewtonWithFaceCapture(ghostEntity.GetComponent<NewtonComponent>(), faceCaptureComponent);
					}

					break;
				}
				case CoilProLiveAction _:
					//does not use ghosting
					break;
				case GenericLiveAction _:
					_logger.Warning("we don't have a full support of a generic live input");
					break;
				default:
					// Live action types not listed above are rejected.
					throw new NotSupportedException();
			}
		}

		private void AddGhostToDictionaries(BaseLiveAction liveAction, BaseLiveInputComponent liveInputComponent, Entity ghostNewton)
		{
			// Add throws if the action already has an entry, so each action can get a ghost only
			// once.
			_baseLiveActionProductDictionary.Add(liveAction, liveInputComponent);
			AddEntityAsRoot(ghostNewton);
			if (!_ghostInputConnectedDictionary.ContainsKey(liveInputComponent.DeviceID))
				_ghostInputConnectedDictionary.Add(liveInputComponent.DeviceID, ghostNewton.GetComponent<NewtonComponent>());
			else
				_ghostInputConnectedDictionary[liveInputComponent.DeviceID] = ghostNewton.GetComponent<NewtonComponent>();
		}

		private void UpdateEntityId(Entity entity, Guid newEntityId)
		{
			// The indexer is re-keyed before the entity's own ID changes, while it can still find
			// the entry under the old ID.
			Indexer.UpdateEntityId(entity, newEntityId);
			entity.ChangeId(newEntityId);
		}

		private void UpdateComponentId(EntityComponent component, Guid newComponentId)
		{
			Indexer.UpdateComponentId(component, newComponentId);
			component.ChangeId(newComponentId);
		}


		public void UpdateAllRetargetedCustomCharacters()
		{
			// Each Root may or may not have skin source. Root without SkinSource should preserve it's own position, otherwise will inherit from skin.
			for (int i = 0; i < RootEntities.Count; i++)
			{
				var rootEntity = RootEntities[i];
				if (rootEntity.TryGetComponent(out UnpairedRetargetedSkinOffsetComponent skinOffsetComponent))
				{
					// The position is written only when it is off by more than 0.0001, which
					// avoids needless transform updates.
					if (!Vector3Extensions.AreEqualWithinPrecision(rootEntity.transform.position, skinOffsetComponent.Offset, 0.0001f))
						rootEntity.transform.position = skinOffsetComponent.Offset;
				}
			}

			for (int i = 0; i < RootEntities.Count; i++)
			{
				var rootEntity = RootEntities[i];
				TryToUpdateRetargetedCustomCharacter(rootEntity);
			}
		}

		public void TryToUpdateRetargetedCustomCharacter(Entity entity)
		{
			var retargetedSkinSourceComponent = entity.GetComponentInChildren<RetargetedSkinSourceComponent>();

			// If Current entity contains SkinSource...
			if (retargetedSkinSourceComponent != null)
			{
				// and it's configured properly, targeting some kind of subject. Target then something as IKTransformHost with skin...it does not need to be a Newton
				if (retargetedSkinSourceComponent.target.IsValid)
				{
					Vector3 retargetOffset = Vector3.Zero;
					var targetEntity = retargetedSkinSourceComponent.target.component.entity;

					// SkinConfigurations must be set on one of the roots...(any is fine)
					var retargetedSkinConfigurationsComponent = targetEntity.GetComponent<RetargetedSkinConfigurationsComponent>();
					if (retargetedSkinConfigurationsComponent != null)
						retargetOffset = retargetedSkinConfigurationsComponent.PositionOffset +
						                 retargetedSkinConfigurationsComponent.ScaleBasedPositionOffset;

					// Process Transforms and Blendshapes...
					var targetHumanoid = targetEntity.GetComponentInChildren<HumanoidComponent>();
					var sourceHumanoid = entity.GetComponentInChildren<HumanoidComponent>();

					HumanoidRetargetingConstraint.Run(targetHumanoid, sourceHumanoid,
						retargetedSkinConfigurationsComponent?.configurations ?? RetargetedSkinConfigurationsComponent.RetargetingConfigurations.DEFAULT, true);
					// The target is placed at the source position plus the configured offset.
					// Example: a source at (1,0,0) with offset (0,0.1,0) is placed at (1,0.1,0).
					targetEntity.transform.SetWorldPosition(entity.transform.position + retargetOffset);

					if (entity.TryGetComponent<NewtonComponent>(out var sourceNewton))
					{
						var faceMesh = sourceNewton.faceMeshComponentReference.component;
						var meshBaseComponents = targetEntity.GetComponentsInChildren<MeshBaseComponent>();
						for (int i = 0, len = meshBaseComponents.Length; i < len; ++i)
						{
							// Only meshes whose first blendshape set has at least 52 channels take
							// face retargeting.
							if (meshBaseComponents[i].blendshapes.Length == 0 || meshBaseComponents[i].blendshapes[0].numberOfChannels < 52)
								continue;
							FaceRetargetingConstraint.Run(meshBaseComponents[i], faceMesh);
						}
					}

					if (targetEntity.TryGetComponent<AnimatableComponent>(out var animatableComponent) &&
					    entity.TryGetComponent<AnimatableComponent>(out var sourceAnimatableComponent))
					{
						animatableComponent.SetHumanoidMeshVisibilityState(sourceAnimatableComponent.HumanoidMeshVisibilityState);
					}
				}
			}
		}

		/// <summary>
		///     When new live source is added, we do not enable it immediately - this method should be called to start it all over
		/// </summary>
		public void StartLiveInputCheck()
		{
			var actions = animation.sceneLiveActions;
			var count = actions.Count;
			for (int i = 0; i < count; i++)
			{
				var takeItem = actions[i];
				// Ghosts of manually paired devices start as GHOST; the others start shown.
				AddGhostOnInputConnected(takeItem.GetSyncedLiveEntity(), takeItem,
					IsLiveActionManuallyPaired(takeItem) ? EntityVisibilityState.GHOST : EntityVisibilityState.SHOW);
			}

			CheckGhostedDeviceConnectionStatus();
		}


		public bool TryGetGhostNewtonComponent(string deviceId, out NewtonComponent ghostNewtonComponent)
		{
			return _ghostInputConnectedDictionary.TryGetValue(deviceId, out ghostNewtonComponent);
		}

		public void CheckGhostedDeviceConnectionStatus()
		{
			// Check every DataReceiver ghost if it is live or none live. Ignore paired inputs
			foreach (KeyValuePair<BaseLiveAction, BaseLiveInputComponent> dictionaryItem in _baseLiveActionProductDictionary)
			{
				// Manually paired devices keep their visibility; only devices still on their ghost
				// are updated.
				if (IsLiveActionManuallyPaired(dictionaryItem.Key))
				{
					continue;
				}

				try
				{
					if (_ghostInputConnectedDictionary.TryGetValue(dictionaryItem.Value.DeviceID, out var ghostNewtonComponent))
					{
						var visibilityState = GetGhostVisibilityStateByAction(dictionaryItem.Key);
						if (ghostNewtonComponent.animatableComponent.entityVisibilityState != visibilityState)
						{
							ChangeGhostVisibility(ghostNewtonComponent.animatableComponent, visibilityState);
						}
					}
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Failed to update ghosted device connection status");
				}
			}
		}

		/// <summary>
		///     When input is assigned to the ghost, make it visible and pair it to the actual input
		/// </summary>
		private void PairGhostWithInput(BaseLiveInputComponent liveInputComponent)
		{
			try
			{
				// A missing ghost gives null here, and the failure is caught and logged below.
				var ghostNewtonComponent = GetGhostNewtonComponent(liveInputComponent.DeviceID);

				switch (liveInputComponent)
				{
					case SmartglovesComponent smartglovesComponent:
						PairNewtonWithSmartgloveInternal(ghostNewtonComponent, smartglovesComponent, out _);
						break;
					case FaceCaptureComponent faceCaptureComponent:
						PairNewtonWithFaceCapture(ghostNewtonComponent, faceCaptureComponent);
						break;
					default:
						PairNewtonWithBodyCapture(ghostNewtonComponent, liveInputComponent);
						break;
				}
				var inputAction = animation.sceneLiveActions.Find(e =>
					                  e.animatables.Count > 0 && e.animatables[0].target.component == ghostNewtonComponent.animatableComponent) ??
				                  throw new ArgumentNullException("live action for ghost " + ghostNewtonComponent.FriendlyName + " is not found!");

				// After re-pairing, the ghost's visibility follows whether its data receiver is
				// live.
				ChangeGhostVisibility(ghostNewtonComponent.animatableComponent, GetGhostVisibilityStateByAction(inputAction));
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to pair ghost with input {DeviceID}", liveInputComponent.DeviceID);
			}
		}

		/// <summary>
		///     When input is unassigned from ghost, hide ghost and unpair it from the assigned input
		/// </summary>
		private void UnpairGhostFromInput(BaseLiveInputComponent liveInputComponent)
		{
			try
			{
				var ghostNewtonComponent = GetGhostNewtonComponent(liveInputComponent.DeviceID);
				// The ghost is hidden before unpairing. Errors are logged, not thrown, so the real
				// pairing continues.
				ChangeGhostVisibility(ghostNewtonComponent.animatableComponent, EntityVisibilityState.HIDE);

				switch (liveInputComponent)
				{
					case SmartglovesComponent smartglovesComponent:
						if (smartglovesComponent.IsRight)
						{
							UnpairNewtonFromRightSmartglove(ghostNewtonComponent);
						}
						else
						{
							UnpairNewtonFromLeftSmartglove(ghostNewtonComponent);
						}
						break;
					case FaceCaptureComponent _:
						UnpairNewtonFromFaceCapture(ghostNewtonComponent);
						break;
					default:
						UnpairNewtonFromBodyCapture(ghostNewtonComponent);
						break;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to unpair ghost from input {DeviceID}", liveInputComponent.DeviceID);
			}
		}

		private NewtonComponent GetGhostNewtonComponent(string deviceID)
		{
			NewtonComponent ghostNewtonComponent = null;
			try
			{
				// A missing key throws and is logged, and null is returned.
				ghostNewtonComponent = _ghostInputConnectedDictionary[deviceID];
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "A ghost for the product with ID {deviceID} was vanished unexpectedly.", deviceID);
			}

			return ghostNewtonComponent;
		}

		#endregion

		#region Ghost Animatable Manupulations
		/// <summary>
		/// Live devices are shown; devices not live are drawn as ghosts.
		/// </summary>
		private EntityVisibilityState GetGhostVisibilityStateByAction(BaseLiveAction inputAction) => GetGhostVisibilityState(inputAction.IsDataReceiverLive());

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public EntityVisibilityState GetGhostVisibilityState(bool isLive) => isLive ? EntityVisibilityState.SHOW : EntityVisibilityState.GHOST;

		public void ChangeGhostVisibility(AnimatableComponent ghostAnimatable, EntityVisibilityState newState)
		{
			ghostAnimatable.SetEntityVisibilityState(newState);

			// The ghost must have a live clip, or this throws after the visibility is already set.
			var liveClip = animation.sceneLiveActorClips.Find(e => e.mainTarget.component == ghostAnimatable) ?? throw new ArgumentNullException("[ChangeGhostVisibility] clip for ghost is not found - liveActorClip");

			//ensure root action
			if (liveClip.GetRootAction() == null)
			{
				// A root layer is created when missing, so the visibility key always has an action
				// to go on.
				liveClip.AddRootLayerIfNotExist(null, null);
			}

			//ensure clear and key
			liveClip.GetRootAction().ClearAndKeyProperty(newState, ghostAnimatable, "*MainTarget*", "entityVisibilityState");
		}
		#endregion
	}
}
