/*
 * Tracks live actions drawn from an EventList and, on a timer, decides whether each action's data
 * receiver is still live by comparing its last system timestamp with a timeout.
 * UpdateActionsEventList seeds the observed list by running the add handler over the current
 * items, then subscribes to the list's add and remove events. Each added action has its state
 * checked once, is stored, and gets a back-reference to this poller. A System.Threading.Timer
 * exists only while the observed list is non-empty, and its callback and RunSafeCheckForLiveAction
 * take the same lock around each check. When an action's state flips, the action's own event fires
 * first, then OnLiveActionLiveChanged with the current world as sender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Entities.Abstractions;
using Entities.Abstractions.Generics;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.LiveInput;
using Jalvorix.Configuration;
using Serilog;


namespace Entities.Persistence.IWorld {
	/// <summary>
	/// Class for observing incoming live data, cares for its own timer.
	/// </summary>
	public class LiveActionStatePoller : IDisposable {
		/// <summary>
		/// Fallback when the "Debug:" settings key is absent: the number of seconds without new
		/// data before an action stops counting as live.
		/// </summary>
		private const int LIVE_TIMEOUT_IN_SECONDS = 3;
		/// <summary>
		/// Fallback timer period in milliseconds, also used when its settings key is absent.
		/// </summary>
		private const int LIVE_ENTITY_STATE_CHECK_WAITING_TIME_IN_MS = 3000;


		private readonly ILogger _logger;

		/// <summary>
		/// Both values are read once in the constructor, so later settings changes do not reach an
		/// existing poller.
		/// </summary>
		private readonly int _liveTimeOutInSeconds;
		private readonly int _liveEntityStateCheckWaitingTimeInMs;

		public event EventHandler<LiveActionLiveChangeArgs> OnLiveActionLiveChanged;


		private IWorldOfEntities _world;
		/// <summary>
		/// Guarded by _liveActionLock and unique by guid; the timer runs only while this list holds
		/// at least one action.
		/// </summary>
		private readonly List<BaseLiveAction> _observingLiveActions = new List<BaseLiveAction>();
		/// <summary>
		/// The list whose onItemAdded and onItemRemoved events are hooked; it is set to null on
		/// explicit Dispose.
		/// </summary>
		private EventList<BaseLiveAction> _connectedSceneLiveActions;

		private readonly object _liveActionLock = new object();
		private Timer _liveEntityStateCheckTimer;

		/// <summary>
		/// Passed to the timer only as its state object, which CheckSyncedLiveEntityState ignores.
		/// </summary>
		private readonly AutoResetEvent _autoResetEvent = new AutoResetEvent(false);

		public LiveActionStatePoller(ILogger logger, IWorldOfEntities world, EventList<BaseLiveAction> liveActions) :
			this(logger, world, liveActions, SettingsManager.Current) { }

		public LiveActionStatePoller(ILogger            logger, IWorldOfEntities world, EventList<BaseLiveAction> liveActions,
		                             ISettings settings) {
			this._logger = (logger?.ForContext<LiveActionStatePoller>() ?? Abstractions.Helper.Logger.GetLogger<LiveActionStatePoller>());

			this._world = world;

			this._liveTimeOutInSeconds                = settings.GetValue<int>("Debug:LiveActionStatePoller_liveTimeOutInSeconds", LIVE_TIMEOUT_IN_SECONDS);
			this._liveEntityStateCheckWaitingTimeInMs =
				settings.GetValue<int>("Debug:LiveActionStatePoller_liveEntityStateCheckWaitingTimeInMs", LIVE_ENTITY_STATE_CHECK_WAITING_TIME_IN_MS);

			// Runs after the settings reads because seeding may start the timer, which needs
			// _liveEntityStateCheckWaitingTimeInMs.
			UpdateActionsEventList(liveActions);
		}

		/// <summary>
		/// Changes only the sender passed to later OnLiveActionLiveChanged events.
		/// </summary>
		public void SetWorld(IWorldOfEntities world) {
			this._world = world;
		}

		/// <summary>
		/// With doReplace false, actions from a previous list stay observed alongside the new ones.
		/// With true, the observed list is emptied first, and the closing timer check can then
		/// dispose the timer.
		/// </summary>
		public void UpdateActionsEventList(EventList<BaseLiveAction> newLiveActions, bool doReplace = false) {
			// Unhooking first means the old list no longer feeds this poller, and calling again
			// with the same list does not subscribe twice.
			if (_connectedSceneLiveActions != null) {
				_connectedSceneLiveActions.onItemAdded   -= LiveActionsOnItemAdded;
				_connectedSceneLiveActions.onItemRemoved -= LiveActionsOnItemRemoved;
			}

			if (doReplace) {
				lock(_liveActionLock) {
					this._observingLiveActions.Clear();
				}
			}

			this._connectedSceneLiveActions = newLiveActions;

			if (newLiveActions.Count > 0) {
				// Seeding goes through the add handler, so a guid already observed is skipped with
				// a warning instead of being added twice.
				foreach (BaseLiveAction liveAction in newLiveActions) {
					LiveActionsOnItemAdded(this, liveAction);
				}
			}

			_connectedSceneLiveActions.onItemAdded   += LiveActionsOnItemAdded;
			_connectedSceneLiveActions.onItemRemoved += LiveActionsOnItemRemoved;

			CheckItsTimeToRunTimer();
		}


		private void CheckItsTimeToRunTimer() {
			//Create Timer when its time
			if (_liveEntityStateCheckTimer == null && _observingLiveActions != null && _observingLiveActions.Count > 0) {
				// A due time of 0 makes the first pass run at once on a thread-pool thread, and
				// later passes follow every period.
				_liveEntityStateCheckTimer = new Timer(
					CheckSyncedLiveEntityState,
					this._autoResetEvent,
					0,
					_liveEntityStateCheckWaitingTimeInMs
				);
			}
			//Remove Timer when its not necessary anymore
			else if (_liveEntityStateCheckTimer != null && (_observingLiveActions == null || _observingLiveActions.Count == 0)) {
				// Creation and disposal both happen outside _liveActionLock, reading the count
				// without the lock.
				_liveEntityStateCheckTimer?.Dispose();
				_liveEntityStateCheckTimer = null;
			}
		}

		/// <summary>
		/// Holds the lock for the whole pass, so add and remove handlers wait until every observed
		/// action has been checked.
		/// </summary>
		private void CheckSyncedLiveEntityState(object obj) {
			lock(_liveActionLock) {
				foreach (BaseLiveAction observingLiveAction in this._observingLiveActions) {
					CheckOnLiveEntityState(observingLiveAction);
				}
			}
		}

		/// <summary>
		/// Lets callers check one action on demand under the same lock that the timer pass uses.
		/// </summary>
		public void RunSafeCheckForLiveAction(BaseLiveAction liveAction) {
			lock(_liveActionLock) {
				CheckOnLiveEntityState(liveAction);
			}
		}

		/// <summary>
		/// Checks timestamp from base action against a configured timeout to check if the
		///  communication is no longer considered live.
		///  If the state changes, fires the action's data receiver state event and the
		///  live changed event.
		/// </summary>
		private bool CheckOnLiveEntityState(BaseLiveAction baseLiveAction) {
			long timeStamp = Stopwatch.GetTimestamp();

			// Works in Stopwatch ticks, and the product is a long because Frequency is a long. For
			// example, with a 3 s timeout and a Frequency of 10,000,000, the window is 30,000,000
			// ticks: a stamp 2.5 s old is live, while one 3 s old or older is not.
			bool actionLiveWithinTimeWindow = (timeStamp - baseLiveAction.LastSystemTimestamp < _liveTimeOutInSeconds * Stopwatch.Frequency);

			// Events fire only when the computed state differs from the action's current one.
			// Every caller holds _liveActionLock here, so the handlers run under the lock.
			if (actionLiveWithinTimeWindow != baseLiveAction.IsDataReceiverLive()) {
				baseLiveAction.FireOnDataReceiverStateChangedEvent(actionLiveWithinTimeWindow);

				OnLiveActionLiveChanged?.Invoke(_world, new LiveActionLiveChangeArgs(baseLiveAction, actionLiveWithinTimeWindow));
			}

			return actionLiveWithinTimeWindow;
		}

		private void LiveActionsOnItemAdded(object sender, BaseLiveAction baseLiveAction) {
			bool itemAdded = false;
			lock(_liveActionLock) {
				// Duplicates are detected by guid rather than by reference.
				if (_observingLiveActions.Find(e => e.guid == baseLiveAction.guid) == null) {
					//Init live entity state correctly
					CheckOnLiveEntityState(baseLiveAction);

					_observingLiveActions.Add(baseLiveAction);
					itemAdded = true;

					// The back-reference is set under the lock, and the remove handler sets it
					// back to null.
					baseLiveAction.AssignStatePoller(this);
				}
			}

			if (itemAdded) {
				//Run timer only when observing list is not empty
				CheckItsTimeToRunTimer();
			} else {
				_logger.Warning("Live Action Inputs Poller: Tried to add existing BaseLiveAction " + baseLiveAction.name +
				                " to Concurrent Dictionary");
			}
		}

		private void LiveActionsOnItemRemoved(object sender, BaseLiveAction baseLiveAction) {
			bool itemRemoved = false;
			lock(_liveActionLock) {
				// Presence is tested by guid before the list removal.
				if (_observingLiveActions.Find(e => e.guid == baseLiveAction.guid) != null) {
					_observingLiveActions.Remove(baseLiveAction);
					itemRemoved = true;

					baseLiveAction.AssignStatePoller(null);
				}
			}

			if (itemRemoved) {
				//Run timer only when observing list is not empty
				CheckItsTimeToRunTimer();
			} else {
				_logger.Warning("Live Action Inputs Poller: Tried to remove non-existing BaseLiveAction " + baseLiveAction.name +
				                " from Concurrent Dictionary");
			}
		}
		
		~LiveActionStatePoller() {
			Dispose(false);
		}
		
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		

		private bool _isDisposed = false;
		/// <summary>
		/// Guarded by _isDisposed, so repeated calls do nothing. List events are unhooked only on
		/// an explicit Dispose, while the timer and wait handle are released on both the explicit
		/// and finalizer paths.
		/// </summary>
		private void Dispose(bool disposing) {
			if (_isDisposed) return;
			
			if (disposing) {
				if (_connectedSceneLiveActions != null) {
					_connectedSceneLiveActions.onItemAdded   -= LiveActionsOnItemAdded;
					_connectedSceneLiveActions.onItemRemoved -= LiveActionsOnItemRemoved;
					_connectedSceneLiveActions = null;
				}
			}

			_liveEntityStateCheckTimer?.Dispose();
			
			_autoResetEvent?.Dispose();

			_isDisposed = true;
		}
	}
}
