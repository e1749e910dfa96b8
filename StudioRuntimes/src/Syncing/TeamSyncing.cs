/*
 * Keeps team data in a local store in step with a remote service. SyncTeams and SyncTeamData load
 * local data first, pull from the remote only when online, and log and swallow their errors.
 * Presets sync both ways: each preset id is paired across the two stores and copied in the
 * direction its status gives. Preset syncs can also be requested through RequestSync or the local
 * store's onSyncRequested event; requests queue up, and a one-shot timer that every request pushes
 * back drains the queue once activity goes quiet. StartListenToDataChanges must run first, since
 * it creates that timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Jalvorix.Configuration;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Managers;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.Syncing
{
	public class TeamSyncing : ProgressionAPI, ITeamSyncing, IDisposable
	{
		public event EventHandler onSyncingStarted;
		public event EventHandler<SyncProgressEventArgs> onSyncingProgress;
		public event EventHandler<SyncingTeamCompletedArgs> onSyncingCompleted;

		public bool isSyncing { get; private set; }
		public EventList<SyncingDashboardItem> syncingItems { get; }

		/// <summary>
		/// This is the debounce delay for queued sync requests. The settings key is the field name
		/// itself, and 5000 ms stays when no settings are given.
		/// </summary>
		private readonly int _syncDelayInMilliseconds = 5000;
		private readonly ILogger _logger;
		private readonly ITeamAPI _localTeamAPI;
		private readonly ConcurrentQueue<SyncSceneQueueData> _syncQueue = new ConcurrentQueue<SyncSceneQueueData>();
		private readonly IInternetConnectivityManager _connectivityManager;
		private readonly ITeamAPI _remoteTeamAPI;

		private Timer _syncTimer;
		private CancellationTokenSource _syncCancellationTokenSource;
		/// <summary>
		/// The flag is static, so only one timer callback at a time syncs across every TeamSyncing
		/// instance, not just this one.
		/// </summary>
		private static bool s_syncingInCallbackThread;

		internal TeamSyncing(ILogger logger, ITeamAPI remoteTeamAPI,
			ITeamAPI localTeamAPI, IInternetConnectivityManager connectivityManager,
			ISettings settings = null)
		{
			_logger = logger.ForContext<TeamSyncing>();
			_localTeamAPI = localTeamAPI;
			_connectivityManager = connectivityManager;
			_remoteTeamAPI = remoteTeamAPI;

			_syncDelayInMilliseconds = settings?.GetValue(nameof(_syncDelayInMilliseconds), _syncDelayInMilliseconds) ??
			                           _syncDelayInMilliseconds;
		}

		public void Dispose()
		{
		}

		internal void StartListenToDataChanges()
		{
			// Returning here keeps the handler from being subscribed twice.
			if (_syncCancellationTokenSource != null)
			{
				return;
			}

			_syncCancellationTokenSource = new CancellationTokenSource();
			StartProcessSceneQueue(_syncCancellationTokenSource.Token);
			_localTeamAPI.onSyncRequested += OnSyncRequested;
		}

		internal void StopListenToDataChanges()
		{
			if (_syncCancellationTokenSource != null)
			{
				_localTeamAPI.onSyncRequested -= OnSyncRequested;
				_syncCancellationTokenSource.Cancel();
				_syncCancellationTokenSource.Dispose();
				_syncCancellationTokenSource = null;
			}
		}

		public async Task SyncTeams(Action<float> onProgress = null)
		{
			isSyncing = true;
			try
			{
				RaiseSyncProgress("Syncing teams", 0f);
				onProgress?.Invoke(0f);
				// The local load runs before the connectivity check, so offline sessions still
				// have the stored teams.
				await _localTeamAPI.LoadTeams();

				if (_connectivityManager.hasInternetConnectivity)
				{
					var remoteTeams = await _remoteTeamAPI.LoadTeams();
					var teamsInfo = _remoteTeamAPI.GetTeamsExtraInfo();
					await _localTeamAPI.UpdateTeams(remoteTeams, teamsInfo);
				}
				else
				{
					_logger.Information("No internet connectivity - team data is not synced from servers.");
				}
			}
			catch (Exception exp)
			{
				_logger.Error(exp, "Failed to sync team data");
			}
			finally
			{
				isSyncing = false;
				RaiseSyncProgress("Syncing teams", 1f);
				onProgress?.Invoke(1f);
			}
		}

		public async Task SyncTeamData(UserId userId, TeamId teamId, IProgress<float> progress)
		{
			isSyncing = true;
			RaiseSyncProgress("Syncing team data", 0f);
			// Progress reads 0.1 at the start, 0.5 once the remote team is selected, and 1 in the
			// finally block, even after a failure.
			progress?.Report(0.1f);

			try
			{
				await _localTeamAPI.SelectTeamForSync(teamId);
				if (_connectivityManager.hasInternetConnectivity)
				{
					_remoteTeamAPI.SetLoggedInUser(userId);
					await _remoteTeamAPI.SelectTeam(teamId);
					progress?.Report(0.5f);
					await _localTeamAPI.UpdateTeamData(_remoteTeamAPI.teamData);
					await SyncPresets(teamId);
				}
			}
			catch (Exception exp)
			{
				_logger.Warning(exp, "Failed to sync team data for TeamId {TeamId}", teamId);
			}
			finally
			{
				isSyncing = false;
				RaiseSyncProgress("Syncing team data", 1f);
				progress?.Report(1f);
			}
		}

		private async Task SyncPresets(TeamId teamId)
		{
			try
			{
				RaiseSyncProgress("Syncing team presets", 0f);
				// ToDictionary throws on a duplicate preset_id, and that exception leaves this
				// method after the finally block reports 1.
				var localPresets = (await _localTeamAPI.LoadPresets(teamId)).ToDictionary(x => x.preset_id);
				var remotePresets = (await _remoteTeamAPI.LoadPresets(teamId)).ToDictionary(x => x.preset_id);

				var syncingPairs = SyncingHelper.CheckSyncingStatus(localPresets, remotePresets);
				var progress = 0f;
				// With 4 pairs the step is 0.25, and progress reads 0.25, 0.5, 0.75 and 1; with no
				// pairs the step is infinite, but the loop never runs.
				var progressStep = 1f / syncingPairs.Count;
				foreach (var syncingPair in syncingPairs)
				{
					await SyncPresetPair(teamId, syncingPair, _localTeamAPI, _remoteTeamAPI);
					progress += progressStep;
					RaiseSyncProgress("Syncing team presets", progress);
				}
			}
			finally
			{
				RaiseSyncProgress("Syncing team presets", 1f);
			}
		}

		private async Task SyncPresetPair(TeamId teamId, SyncingPair<RmpPreset> pair, ITeamAPI localDashboardService, ITeamAPI remoteDashboardService)
		{
			RmpPreset targetPreset = null;
			switch (pair.status)
			{
				case SyncPairStatus.UpToDate:
					return;
				case SyncPairStatus.NewLocal:
					targetPreset = await remoteDashboardService.CreateTeamPreset(teamId, pair.localAsset, false);
					break;
				case SyncPairStatus.NewOnline:
					targetPreset = await localDashboardService.CreateTeamPreset(teamId, pair.onlineAsset, false);
					break;
				// Deleted states are pushed with UpdateTeamPreset, the same call used for
				// modifications.
				case SyncPairStatus.DeletedLocal:
				case SyncPairStatus.ModifiedLocal:
					await remoteDashboardService.UpdateTeamPreset(teamId, pair.localAsset, false);
					targetPreset = pair.localAsset;
					break;
				case SyncPairStatus.DeletedOnline:
				case SyncPairStatus.ModifiedOnline:
					await localDashboardService.UpdateTeamPreset(teamId, pair.onlineAsset, false);
					targetPreset = pair.onlineAsset;
					break;
				// The Diff statuses and PermanentlyDeletedOnline are not handled and end here.
				default:
					throw new InvalidOperationException();
			}

			// update local asset
			var localRmpPreset =
				localDashboardService.teamData.teamPresets.Find(x => x.preset_id == targetPreset.preset_id);
			localRmpPreset.localSyncTimestamp = targetPreset.last_modified;
			await localDashboardService.UpdateTeamPreset(teamId, localRmpPreset, false);
		}

		public void RequestSync(TeamId teamId, ProjectId projectId, SceneId sceneId, bool triggerSceneSync = false)
		{
			// Only teamId is used when the queue is drained; the other fields are carried but not
			// read.
			_syncQueue.Enqueue(new SyncSceneQueueData(null, teamId, projectId, sceneId, triggerSceneSync));
			// Every request restarts the full delay: with 5000 ms and requests 1 s apart, nothing
			// runs until 5 s after the last one.
			ResetSyncTimer(_syncDelayInMilliseconds);
		}

		private void OnSyncRequested(object sender, RaiseSyncEventArgs e)
		{
			RequestSync(e.team_id, e.project_id, e.scene_id, e.TriggerSceneSync);
		}

		private void RaiseSyncProgress(string title, float progress)
		{
			try
			{
				onSyncingProgress?.Invoke(this, new SyncProgressEventArgs(title, progress));
			}
			catch (Exception exp)
			{
				_logger.WithSourceInfo().Error(exp, "Failed to delegate 'onSyncingProgress'");
			}
		}

		private void ResetSyncTimer(int syncDelayInMilliseconds)
		{
			// A period of -1 makes the timer one-shot. Before StartListenToDataChanges there is no
			// timer, and the request just waits in the queue.
			_syncTimer?.Change(syncDelayInMilliseconds, -1);
		}

		private void StartProcessSceneQueue(CancellationToken cancellationToken)
		{
			// The timer is created with a due time of -1, so it stays idle until the first request
			// resets it.
			_syncTimer = new Timer(SyncTimerCallback, this, -1, -1);
		}

		private void RaiseSyncingStarted()
		{
			try
			{
				onSyncingStarted?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception exp)
			{
				_logger.WithSourceInfo().Error(exp, "Failed to delegate 'onSyncingStarted'");
			}
		}

		private void RaiseSyncingCompleted(SyncingTeamCompletedArgs args)
		{
			try
			{
				onSyncingCompleted?.Invoke(this, args);
			}
			catch (Exception exp)
			{
				_logger.WithSourceInfo().Error(exp, "Failed to delegate 'onSyncingCompleted'");
			}
		}

		private static async void SyncTimerCallback(object state)
		{
			if (!(state is TeamSyncing teamSyncing))
			{
				return;
			}

			// Another callback is mid-sync, so this one reschedules itself for a full delay
			// instead of running in parallel.
			if (s_syncingInCallbackThread)
			{
				teamSyncing.ResetSyncTimer(teamSyncing._syncDelayInMilliseconds);
				teamSyncing._logger.Debug("Team syncing in progress resetting timer.");
				return;
			}

			s_syncingInCallbackThread = true;
			do
			{
				Exception theException = null;
				try
				{
					var dataToSync = new List<SyncSceneQueueData>();
					while (!teamSyncing._syncQueue.IsEmpty)
					{
						if (teamSyncing._syncQueue.TryDequeue(out var syncSceneData))
							dataToSync.Add(syncSceneData);
					}

					// A null connectivity manager does not compare equal to false, so syncing goes
					// ahead. When offline, continue jumps to the loop condition, the drained
					// requests are not requeued, and the completed event still fires with no
					// exception.
					if (teamSyncing._connectivityManager?.hasInternetConnectivity == false)
					{
						teamSyncing._logger.Debug("No internet connectivity skipping team presets sync for now.");
						continue;
					}

					teamSyncing.RaiseSyncingStarted();
					// Requests are grouped by team, so three queued requests for one team and one
					// for another lead to two preset syncs.
					foreach (var data in dataToSync.GroupBy(x => x.teamId))
					{
						try
						{
							await teamSyncing.SyncPresets(data.Key);
						}
						catch (Exception exception)
						{
							teamSyncing._logger.Error(exception, "Failed to sync team presets for {TeamId}", data.Key);
						}
					}
				}
				catch (Exception ex)
				{
					theException = ex;
					teamSyncing._logger.Error(ex, "An error has occurred while syncing team presets.");
				}
				finally
				{
					teamSyncing.RaiseSyncingCompleted(new SyncingTeamCompletedArgs(theException));
				}
			} while (!teamSyncing._syncQueue.IsEmpty);

			s_syncingInCallbackThread = false;
		}
	}
}
