/*
 * Combines the start, progress and completion events of the team, dashboard and scene syncers into
 * one SyncStatus and a set of forwarded events. Each syncer has a running flag that drops
 * duplicate starts and unmatched completions, plus a stopwatch for its duration. A shared counter
 * tracks how many syncers are in flight. A start while online sets Syncing. The status is settled
 * only when the counter returns to zero: Error, Online (which also records the last sync time) or
 * Offline. Connectivity changes overwrite the status directly, even during a sync.
 */
using Serilog;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login;
using StudioRuntimes.Syncing;
using System;
using System.Diagnostics;
using System.Threading;
using Entities.Abstractions.Generics;
using Entities.Helper;

namespace StudioRuntimes.Managers
{
	public class SyncFrameworkManager : ISyncFrameworkManager
	{
		private readonly ILogger _logger;

		public event EventHandler<ConnectionStatusChangedEventArgs> onConnectionStateChanged;
		public event EventHandler<SyncProgressChangedEventArgs> onSyncProgressUpdated;
		public event EventHandler<SyncingCompletedArgs> onSyncingCompleted;

		public SyncStatus syncStatus { get; private set; } = SyncStatus.Online;

		private bool _isTeamSyncing = false;
		private bool _isDashboardSyncing = false;
		private bool _isSceneSyncing = false;
		/// <summary>
		/// Counts syncers that have started but not completed; completion handling waits until it
		/// is back to zero.
		/// </summary>
		private int _refCounter = 0;

		public readonly IDashboardSyncing dashboardSyncing;
		private readonly ISceneSyncing _sceneSyncing;
		private readonly ITeamSyncing _teamSyncing;
		private readonly IInternetConnectivityManager _connectivityManager;

		private readonly ILoginAPI _loginApi;
		private readonly ITeamAPI _teamApi;


		private DateTime? _lastSyncedDateTime;

		private readonly Stopwatch _teamSyncingStopwatch;
		private readonly Stopwatch _dashboardSyncingStopwatch;
		private readonly Stopwatch _sceneSyncingStopwatch;

		public SyncFrameworkManager(
			ILogger logger,
			ITeamSyncing teamSyncing,
			IDashboardSyncing dashboardSyncing,
			ISceneSyncing sceneSyncing,
			IInternetConnectivityManager connectivityManager, 
			ILoginAPI loginApi,
			ITeamAPI teamApi
		)
		{
			_logger = logger.ForContext<SyncFrameworkManager>();

			this.dashboardSyncing = dashboardSyncing;
			_sceneSyncing = sceneSyncing;
			_teamSyncing = teamSyncing;

			_connectivityManager = connectivityManager;

			_connectivityManager.onInternetConnectivityChanged += ConnectivityManager_OnInternetConnectivityChanged;

			_teamSyncing.onSyncingStarted += TeamSyncing_onSyncingStarted;
			this.dashboardSyncing.onSyncingStarted += DashboardSyncing_onSyncingStarted;
			_sceneSyncing.onSyncingStarted += SceneSyncing_onSyncingStarted;

			_teamSyncing.onSyncingProgress += OnSyncingProgress;
			this.dashboardSyncing.onSyncingProgress += OnSyncingProgress;
			_sceneSyncing.onSyncingProgress += OnSyncingProgress;

			_teamSyncing.onSyncingCompleted += TeamSyncing_onSyncingCompleted;
			this.dashboardSyncing.onSyncingCompleted +=  DashboardSyncing_onSyncingCompleted;
			_sceneSyncing.onSyncingCompleted += OnSceneSyncingCompleted;

			_teamSyncingStopwatch = new Stopwatch();
			_dashboardSyncingStopwatch = new Stopwatch();
			_sceneSyncingStopwatch = new Stopwatch();
			
			// The initial status follows connectivity alone; Syncing is only set later, by a start
			// event.
			syncStatus = _connectivityManager.hasInternetConnectivity ? SyncStatus.Online : SyncStatus.Offline;

			_loginApi = loginApi;
			_teamApi = teamApi;
		}

		private void SceneSyncing_onSyncingStarted(object sender, SyncingSceneStartedArgs e)
		{
			// A second start while this syncer is flagged as running is logged and ignored, so it
			// neither touches the stopwatch nor increments the counter.
			if (_isSceneSyncing)
			{
				_logger.Warning($"Scene syncing was started, but was found to be already running");
				return;
			}
			_isSceneSyncing = true;
			_sceneSyncingStopwatch.Start();

			// When offline, OnSyncingStarted leaves the status unchanged, but the counter still
			// goes up so the completion can balance it.
			OnSyncingStarted(sender, e);
			Interlocked.Increment(ref _refCounter);
		}

		private void DashboardSyncing_onSyncingStarted(object sender, EventArgs e)
		{
			if (_isDashboardSyncing)
			{
				_logger.Warning($"Dashboard syncing was started, but was found to be already running");
				return;
			}
			_isDashboardSyncing = true;
			_dashboardSyncingStopwatch.Start();

			OnSyncingStarted(sender, e);
			Interlocked.Increment(ref _refCounter);
		}

		private void TeamSyncing_onSyncingStarted(object sender, EventArgs e)
		{
			if (_isTeamSyncing)
			{
				_logger.Warning($"Team syncing was started, but was found to be already running");
				return;
			}
			_isTeamSyncing = true;
			_teamSyncingStopwatch.Start();

			OnSyncingStarted(sender, e);
			Interlocked.Increment(ref _refCounter);
		}

		public DateTime GetTokenExpirationDate()
		{
			// Issued-at time plus the team's offline duration, shown in local time. Example:
			// issued at 10:00 UTC with a 2-hour duration gives 12:00 UTC, converted to local time.
			return _loginApi.AuthIssuedAt.Add(_teamApi.GetOfflineDuration()).ToLocalTime();
		}

		public DateTime? GetLastSyncedDate()
		{
			// Null until a sync run ends with status Online; the value is local time.
			return _lastSyncedDateTime;
		}

		public EventList<SyncingDashboardItem> GetDashboardSyncingItems()
		{
			return dashboardSyncing.syncingItems;
		}

		public EventList<SyncedScene> GetSceneSyncingData()
		{
			return _sceneSyncing.scenes;
		}

		private void OnSyncingStarted(object sender, EventArgs e)
		{
			if (_connectivityManager.hasInternetConnectivity)
			{
				syncStatus = SyncStatus.Syncing;
				onConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(syncStatus));
			}
		}


		private void OnSceneSyncingCompleted(object sender, SyncingSceneCompletedArgs e)
		{
			// A completion without a matching start is dropped, so the counter is never
			// decremented for it.
			if (!_isSceneSyncing) return;
			_isSceneSyncing = false;
			_sceneSyncingStopwatch.Stop();

			// Success means error is null; the duration comes from the stopwatch stopped just
			// above.
			var syncingCompletedArgs = new SyncingCompletedArgs(SyncerType.SCENE, _sceneSyncingStopwatch.ElapsedMilliseconds, e.error == null, e.error);

			OnSyncingCompleted(syncingCompletedArgs);
		}


		private void DashboardSyncing_onSyncingCompleted(object sender, SyncingDashboardCompletedArgs e)
		{
			if (!_isDashboardSyncing) return;
			_isDashboardSyncing = false;
			_dashboardSyncingStopwatch.Stop();

			var syncingCompletedArgs = new SyncingCompletedArgs(SyncerType.DASHBOARD, _dashboardSyncingStopwatch.ElapsedMilliseconds, e.error == null, e.error);

			OnSyncingCompleted(syncingCompletedArgs);
		}

		private void TeamSyncing_onSyncingCompleted(object sender, SyncingTeamCompletedArgs e)
		{
			if (!_isTeamSyncing) return;
			_isTeamSyncing = false;
			_teamSyncingStopwatch.Stop();

			var syncingCompletedArgs = new SyncingCompletedArgs(SyncerType.TEAM, _teamSyncingStopwatch.ElapsedMilliseconds, e.error == null, e.error);

			OnSyncingCompleted(syncingCompletedArgs);
		}

		private void OnSyncingCompleted(SyncingCompletedArgs syncingCompletedArgs)
		{
			Interlocked.Decrement(ref _refCounter);

			// Only the completion that brings the counter to zero is forwarded. Example: team and
			// scene start, so the counter is 2; team finishes and the counter is 1, so this
			// returns early; scene finishes, the counter is 0, and only the scene's args are
			// raised.
			if (_refCounter > 0) return;

			var isOnline = _connectivityManager.hasInternetConnectivity;
			// Offline wins. Online, the finishing syncer's error alone decides between Error and
			// Online.
			syncStatus = isOnline ? (syncingCompletedArgs.error != null ? SyncStatus.Error : SyncStatus.Online) : SyncStatus.Offline;
			if (syncStatus == SyncStatus.Online) _lastSyncedDateTime = DateTime.Now;
			
			onConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(syncStatus));
			NotifySyncingCompleted(syncingCompletedArgs);
		}


		private void NotifySyncingCompleted(SyncingCompletedArgs syncingCompletedArgs)
		{
			onSyncingCompleted?.Invoke(this, syncingCompletedArgs);
		}

		private void OnSyncingProgress(object sender, SyncProgressEventArgs e)
		{	
			// Only the syncer's percentage is forwarded; the other constructor arguments are fixed
			// constants.
			onSyncProgressUpdated?.Invoke(this, new SyncProgressChangedEventArgs(e.Percent, 0, 0, 1f));
		}
			

		private void ConnectivityManager_OnInternetConnectivityChanged(object sender, bool e)
		{
			syncStatus = e ? SyncStatus.Online : SyncStatus.Offline;
			try {
				onConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(syncStatus));
			}
			catch (Exception exception) {
				_logger.Error(exception, "Failed to propagate InternetConnectivityChanged");
				// After logging, the exception is rethrown so a failing subscriber still fails the
				// connectivity notification.
				throw;
			}
		}
	}
}
