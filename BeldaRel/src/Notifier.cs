/*
 * Turns subscription callbacks from the team, device-limiting and motion library APIs into .NET
 * events that any listener can attach to. Each subscribe method passes a lambda that raises the
 * matching event and awaits the subscription tasks. It stores the team, user, device or scene id
 * it subscribed with, and the unsubscribe methods pass those ids back. The internal setters
 * release subscriptions on the outgoing API before replacing it, so an unsubscribe always targets
 * the API it subscribed on. The RmpApi and MotionLibraryApi stay null until their setters run, and
 * subscribe methods that need them return without doing anything until then.
 */
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BeldaRel
{
    [CLSCompliant(false)]
    public class Notifier
    {
        private readonly ILogger _logger;
        private TeamApi _teamApi;
        private RmpApi _rmpApi;
        private MotionLibraryApi _molibApi;
        /// <summary>
        /// These ids are remembered from the latest subscribe calls and reused by the unsubscribe
        /// methods, so each stays null until its subscribe method has run.
        /// </summary>
        private TeamId _teamId;
        private UserId _userId;
        private string _deviceId;
        private SceneId _sceneId;
        /// <summary>
        /// Only the TeamApi is provided here, so device-limiting and library subscriptions do
        /// nothing until SetRmpApi or SetMolibApi is called.
        /// </summary>
        public Notifier(ILogger logger, TeamApi teamApi)
        {
            _logger = logger;
            _teamApi = teamApi;
        }

        public bool ReceiveOwnEvents
        {
            // Reads false when there is no TeamApi, and the setter then drops the value, so a
            // value set before SetTeamApi has no effect on the API given later.
            get => _teamApi?.ProcessSubscriptionsFromSelf ?? false;
            set
            {
                if (_teamApi != null) _teamApi.ProcessSubscriptionsFromSelf = value;
            }
        }

        internal void SetTeamApi(TeamApi teamApi)
        {
            // Team subscriptions must be released on the old API using the stored team id before
            // the field is replaced, because afterwards the unsubscribe would go to the new API.
            UnsubscribeToTeamEvents();
            _teamApi = teamApi;
        }

        internal void SetRmpApi(RmpApi rmpApi)
        {
            // The stored user and device ids are released on the old RmpApi before the swap, for
            // the same reason as in SetTeamApi.
            UnsubscribeToDeviceLimitingEvents();
            _rmpApi = rmpApi;
        }

        internal void SetMolibApi(MotionLibraryApi molibApi)
        {
            UnsubscribeToMolibApiEvents();
            _molibApi = molibApi;
        }

        #region Asset changes of scene
        /// <summary>
        /// Raised every time an asset event is received for the subscribed scene.
        /// </summary>
        public event EventHandler<RmpAsset> onSceneAssetEvent;
        public async Task SubscribeToSceneAssetEvents(SceneId sceneId)
        {
            // Returns without any error or log when either value is missing.
            if (_teamApi == null || sceneId == null) return;
            // Stored so UnsubscribeToSceneAssetEvents can later release this scene; a second call
            // first releases the earlier scene.
            UnsubscribeToSceneAssetEvents();
            _sceneId = sceneId;

            Task<bool> sceneAssetEventsTask = _teamApi.SubscribeToSceneAssetEvents(sceneId, (rmpAsset) => 
            {
                onSceneAssetEvent?.Invoke(this, rmpAsset);
            });

            var tasks = new List<Task<bool>>() { sceneAssetEventsTask };
            // There is no try/catch here, so a faulted subscription task makes WhenAll throw to
            // the caller, unlike the team and library methods.
            await Task.WhenAll(tasks);

            for (int i = 0; i < tasks.Count; i++)
            {
                // The list holds one task, so the logged index is always 0.
                if (tasks[i].Result == false)
                {
                    _logger.Error($"Subscribing to TeamEvent has failed.{i}");
                }
            }
        }
       

        #endregion

        #region Device events
        public event EventHandler<RmpRevokeDeviceRequest> onDeviceRevokeRequestReceived;
        public event EventHandler<RmpUserDevices> onDeviceAccessChanges;

        public async Task SubscribeToDeviceLimitingEvents(UserId userId, string deviceId)
        {
            if (_teamApi == null || _rmpApi == null) return;
            // The ids are stored before subscribing so that UnsubscribeToDeviceLimitingEvents can
            // release these same streams later.
            _deviceId = deviceId;
            _userId = userId;

            Task revokeDeviceRequestsTask = _rmpApi.SubscribeToRevokeDeviceRequests(userId, deviceId, (deviceRevokeRequest) =>
            {
                onDeviceRevokeRequestReceived?.Invoke(this, deviceRevokeRequest);
            });            
            
            Task deviceAccessChangesTask = _rmpApi.SubscribeToDeviceAccessChanges(userId, (deviceAccessChanges) =>
            {
                onDeviceAccessChanges?.Invoke(this, deviceAccessChanges);
            });

            // Unlike the other subscribe methods, exceptions from either subscription are not
            // caught here; they fault the returned task, which ends only when both streams end.
            await Task.WhenAll(new Task[2] { revokeDeviceRequestsTask, deviceAccessChangesTask });
        }

        #endregion

        #region Team events
        public event EventHandler<RmpAsset> onAssetChanged;
        public event EventHandler<RmpProject> onProjectChanged;
        public event EventHandler<RmpScene> onSceneChanged;
        public async Task SubscribeToTeamEvents(TeamId teamId)
        {
            if (_teamApi == null) return;
            try
            {
                // The team id is stored first so that the unsubscribe methods can use it even if a
                // subscription below fails; UnsubscribeToMolibApiEvents also reads it.
                _teamId = teamId;

                Task<bool> assetSubscriptionTask = _teamApi.SubscribeToAssetEvents(teamId, (asset) =>
                {
                    onAssetChanged?.Invoke(this, asset);
                });      
                
                Task<bool> projectSubscriptionTask = _teamApi.SubscribeToProjectEvents(teamId, (project) =>
                {
                    onProjectChanged?.Invoke(this, project);
                });

                Task<bool> sceneSubscriptionTask = _teamApi.SubscribeToSceneEvents(teamId, (scene) =>
                {
                    onSceneChanged?.Invoke(this, scene);
                });

                var tasks = new List<Task<bool>>() { assetSubscriptionTask, projectSubscriptionTask, sceneSubscriptionTask };
                await Task.WhenAll(tasks);

                for (int i = 0; i < tasks.Count; i++)
                {
                    if (tasks[i].Result == false)
                    {
                        // The index follows list order: 0 is asset, 1 is project and 2 is scene,
                        // so "failed.2" means the scene subscription returned false.
                        _logger.Error($"Subscribing to TeamEvent has failed.{i}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a faulted subscription rethrown by WhenAll, is logged
                // and swallowed, so the returned task still completes normally.
                _logger.Error(ex, "Failed to subscribe to team events");
            }
        }
        #endregion

        #region Molib API Events
        public event EventHandler<RmpOrder> onCheckoutTeamCart;
        public event EventHandler<RmpTopUpResponse> onTeamBalanceTopUp;
        public async Task SubscribeToTeamLibraryEvents(TeamId teamId)
        {
            if (_molibApi == null) return;
            try
            {
                // Unlike SubscribeToTeamEvents, this method stores no team id.
                Task<bool> checkoutTeamCartTask = _molibApi.SubscribeToTeamCartCheckout(teamId, (teamCartCheckout) =>
                {
                    onCheckoutTeamCart?.Invoke(this, teamCartCheckout);
                });

                Task<bool> teamBalanceTopUpTask = _molibApi.SubscribeToTeamBalanceTopUp(teamId, (teamBalanceTopUp) =>
                {
                    onTeamBalanceTopUp?.Invoke(this, teamBalanceTopUp);
                });

                var tasks = new List<Task<bool>>() { checkoutTeamCartTask, teamBalanceTopUpTask };
                await Task.WhenAll(tasks);

                for (int i = 0; i < tasks.Count; i++)
                {
                    if (tasks[i].Result == false)
                    {
                        // Index 0 is the cart checkout subscription and index 1 is the balance
                        // top-up subscription.
                        _logger.Error($"Subscribing to Team Library Event has failed.{i}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to subscribe to library events");
            }
        }

        #endregion

        #region Unsubscribe functions
        public void UnsubscribeToTeamEvents()
        {
            if (_teamApi == null) return;
            // With no stored team id, no team subscription was made, so there is nothing to
            // release.
            if (_teamId == null) return;
            _teamApi.UnsubscribeToAssetEvents(_teamId);
            _teamApi.UnsubscribeToProjectEvents(_teamId);
            _teamApi.UnsubscribeToSceneEvents(_teamId, null);
        }
        public void UnsubscribeToSceneAssetEvents()
        {
            if (_sceneId != null) _teamApi?.UnsubscribeToSceneAssetEvents(_sceneId);
            // The id is cleared even when there is no TeamApi, so a repeated call does nothing.
            _sceneId = null;
        }

        public void UnsubscribeToDeviceLimitingEvents()
        {
            if (_rmpApi == null) return;
            // If no device subscription was made, the stored user and device ids are null and are
            // passed through as they are.
            _rmpApi.UnsubscribeToRevokeDeviceRequests(_userId, _deviceId);
            _rmpApi.UnsubscribeToDeviceAccessChanges(_userId);
        }
        public void UnsubscribeToMolibApiEvents()
        {
            if (_molibApi == null) return;
            // This uses the team id stored by SubscribeToTeamEvents, because the library subscribe
            // method keeps no id of its own.
            _molibApi.UnsubscribeToTeamCartCheckout(_teamId);
            _molibApi.UnsubscribeToTeamBalanceTopUp(_teamId);
        }
        #endregion
    }
}
