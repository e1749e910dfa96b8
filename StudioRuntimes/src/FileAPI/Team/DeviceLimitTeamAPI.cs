/*
 * Adds device-limit checks to team selection: before the inherited selection runs, the device
 * limit manager decides whether this device may enter the team. Events from that manager can also
 * sign the current user out. The three handlers subscribed in the constructor ignore events about
 * users other than the logged-in one. Dispose detaches the same handlers after the base cleanup.
 */
using System;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using Serilog;
using StudioRuntimes.Login;
using StudioRuntimes.Managers;

namespace StudioRuntimes.FileAPI.Team
{
    public class DeviceLimitTeamAPI : TeamAPI
    {
        private readonly ILogger _logger;
        internal IDeviceLimitManager deviceLimitManager { get; private set; }
        private readonly ILoginAPI _loginAPI;
        private readonly IInternetConnectivityManager _connectivityManager;

        public DeviceLimitTeamAPI(ILogger logger, ITeamPersistence teamPersistence, IDeviceLimitManager deviceLimitManager, ILoginAPI loginApi, IInternetConnectivityManager connectivityManager) : base(logger, teamPersistence)
        {
            _logger = logger.ForContext<DeviceLimitTeamAPI>();
            this.deviceLimitManager = deviceLimitManager;
            // These subscriptions keep this object reachable from the manager until Dispose
            // removes them.
            this.deviceLimitManager.onSignInTeamIsFull += DeviceLimitManager_onSignInTeamIsFull;
            this.deviceLimitManager.onDeviceAccessChanges += DeviceLimitManager_onDeviceAccessChanges;
            this.deviceLimitManager.onRevokeDeviceRequest += DeviceLimitManager_onRevokeDeviceRequest;
            _loginAPI = loginApi;
            _connectivityManager = connectivityManager;
        }

        public override void Dispose()
        {
            base.Dispose();

            deviceLimitManager.onSignInTeamIsFull -= DeviceLimitManager_onSignInTeamIsFull;
            deviceLimitManager.onDeviceAccessChanges -= DeviceLimitManager_onDeviceAccessChanges;
            deviceLimitManager.onRevokeDeviceRequest -= DeviceLimitManager_onRevokeDeviceRequest;
        }

        /// <summary>
        /// Signs out only when the revoke request names the logged-in user; requests for other
        /// users are ignored.
        /// </summary>
        void DeviceLimitManager_onRevokeDeviceRequest(object sender, RmpRevokeDeviceRequest e)
        {
            if(e.user_id != _loginAPI.user.userId)
                return;
            
            _loginAPI.SignOut();
        }

        /// <summary>
        /// When an active device is reported and its device_id differs from this machine's
        /// mostReliableMacAddress, the user is signed out. When no active device is reported,
        /// nothing happens.
        /// </summary>
        void DeviceLimitManager_onDeviceAccessChanges(object sender, RmpUserDevices e)
        {
            if(e.user_id != _loginAPI.user.userId)
                return;

            var hasAccess = deviceLimitManager.GetActiveUserDevice();
            
            if(hasAccess != null)
                if(deviceLimitManager.mostReliableMacAddress != hasAccess.device_id)
                    _loginAPI.SignOut();
        }

        /// <summary>
        /// Runs when sign-in meets a full team. It trims the user's device list, requests access
        /// for the team, records the user as logged in, then selects the team through
        /// base.SelectTeam, bypassing this class's override. Because the handler is async void, it
        /// catches every exception itself; an escaping one would have no awaiting caller.
        /// </summary>
        private async void DeviceLimitManager_onSignInTeamIsFull(object sender, RmpUserDevices e)
        {
            try
            {
                await deviceLimitManager.SanitizeUserDevicesList(_loginAPI.user.userId, e);
                await deviceLimitManager.InvokeDeviceAccess(e.team_id);
                SetLoggedInUser(_loginAPI.user.userId);
                await base.SelectTeam(e.team_id);
            }
            catch (Exception ex)
            {
                Logger.GetLogger<DeviceLimitTeamAPI>().Error(ex, ex.Message);
            }
        }

        public override async Task<bool> SelectTeam(TeamId teamId)
        {
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));
            
            var selectTeamEntryProgressor = new StudioRuntimeTask("Loading selected team", StudioRuntimeTaskId.SelectingTeam);
            progressors.Add(selectTeamEntryProgressor);

            // Starts true, so when there is no connectivity or HandleSelectTeam throws, the base
            // selection still runs. Only an explicit false from HandleSelectTeam skips the base
            // selection and makes the method return false.
            var invokedAccess = true;

            try
            {
                if (_connectivityManager.hasInternetConnectivity)
                {
                    invokedAccess = await deviceLimitManager.HandleSelectTeam(teamId);
                }
                else {
                    _logger.Information("No internet connectivity - deviceLimitManager.HandleSelectTeam is not called");
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger<DeviceLimitTeamAPI>().Warning(ex, "Failed to handle team selection");
            }

            if (invokedAccess)
            {

                selectTeamEntryProgressor.Report(0.4f);

                invokedAccess = await base.SelectTeam(teamId);
            }

            // The progress task is reported complete and removed once the base selection has
            // returned or been skipped.
            selectTeamEntryProgressor.Report(1f);
            progressors.Remove(selectTeamEntryProgressor);

            return invokedAccess;
        }
    }
}
