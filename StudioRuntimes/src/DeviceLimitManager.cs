/*
 * Tracks this machine's device registrations per team through the session's device API and keeps
 * the last fetched per-user device lists in userDevicesList. HandleSelectTeam drives team
 * switching: it refreshes the list, which also revokes devices invoked more than an hour ago,
 * frees a slot when the limit is reached, revokes the user's devices in that team, then registers
 * this machine via HandleDeviceAccess. The session notifier updates the same cached list once
 * SubscribeToDeviceAccessEvents has been called; RevokeCurrentDevice and Dispose detach those
 * handlers. This machine is identified everywhere by mostReliableMacAddress, which is compared
 * against each device_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Abstractions.Helper;
using Entities.Connection;
using Polly;
using Polly.Contrib.WaitAndRetry;
using BeldaRel;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes
{
    public class DeviceLimitManager : IDeviceLimitManager, IDisposable
    {
        private readonly Session _session;
        /// <summary>
        /// Raised by HandleDeviceAccess with the team's device list when the limit is reached and
        /// this machine is not already among its devices.
        /// </summary>
        public event EventHandler<RmpUserDevices> onSignInTeamIsFull;
        public event EventHandler<RmpRevokeDeviceRequest> onRevokeDeviceRequest;
        public event EventHandler<RmpUserDevices> onDeviceAccessChanges;

        /// <summary>
        /// Cached result of the last refresh: RefreshUserDevicesList replaces it wholesale, while
        /// UpdateUserDevices and the notifier handlers patch single entries in place.
        /// </summary>
        public Entities.Abstractions.Generics.EventList<RmpUserDevices> userDevicesList { get; } =
            new Entities.Abstractions.Generics.EventList<RmpUserDevices>();

        /// <summary>
        /// Used as this machine's device_id when registering, revoking and matching devices.
        /// </summary>
        public string mostReliableMacAddress { get; private set; }

        /// <summary>
        /// Measured in hours, since it is compared against TotalHours: a device invoked 90 minutes
        /// ago gives 1.5 &gt; 1 and counts as timed out.
        /// </summary>
        private const int TIME_BEFORE_INVOKED_DEVICE_IS_TIMED_OUT = 1;

        /// <summary>
        /// Retries only INTERNAL_SERVER_ERROR results: 5 retries at about 200 ms each, with jitter, so up
        /// to 6 calls in all. Any other ApiException is not retried.
        /// </summary>
        private readonly Polly.Retry.AsyncRetryPolicy _retryPolicy = Policy
            .Handle<ApiException>(e => e.Result == ApiException.ApiResult.INTERNAL_SERVER_ERROR)
            .WaitAndRetryAsync(Backoff.ConstantBackoff(TimeSpan.FromMilliseconds(200), 5, true));


        public DeviceLimitManager(Session session, string mostReliableMacAddress)
        {
            _session = session;
            this.mostReliableMacAddress = mostReliableMacAddress;
        }

        public void Dispose()
        {
            UnsubscribeToDeviceAccessEvents();
            userDevicesList.Clear();
        }

        /// <summary>
        /// Fetches every device list for the team, drops and revokes devices invoked over an hour
        /// ago, then replaces the cache with the pruned result. An exception from a revoke is not
        /// caught here, so it ends the refresh before the cache is replaced.
        /// </summary>
        public async System.Threading.Tasks.Task<List<RmpUserDevices>> RefreshUserDevicesList(TeamId teamId)
        {
            var allUserDevices = await _session.ListUserDevices(teamId);
            foreach (var rmpUserDevices in allUserDevices)
            {
                // Iterates a copy because matching devices are removed from the list being walked.
                foreach (var rmpDevice in rmpUserDevices.devices.ToArray())
                {
                    if ((DateTime.UtcNow - rmpDevice.time_invoked.ToUniversalTime()).TotalHours > TIME_BEFORE_INVOKED_DEVICE_IS_TIMED_OUT)
                    {
                        rmpUserDevices.devices.Remove(rmpDevice);
                        await RevokeDeviceAccess(rmpUserDevices.team_id, rmpDevice.device_id);
                    }
                }
            }

            userDevicesList.Clear();
            userDevicesList.AddRange(allUserDevices);
            return userDevicesList;
        }

        public async System.Threading.Tasks.Task<bool> RevokeDeviceAccess(TeamId teamId, string deviceId)
        {
            var result = await _session.RevokeDeviceAccess(teamId, deviceId);
            // Success means only that the session returned a non-null result.
            return result != null;
        }

        public async System.Threading.Tasks.Task<bool> RevokeDeviceRequest(TeamId teamId, string deviceId)
        {
            var result = await _session.RevokeDeviceAccessRequest(teamId, deviceId);
            return result != null;
        }

        public async System.Threading.Tasks.Task<RmpUserDevices> InvokeDeviceAccess(TeamId teamId)
        {
            // ExecuteAndCaptureAsync does not rethrow: after the last failed attempt the captured
            // Result is null, which callers must handle.
            var result = await _retryPolicy.ExecuteAndCaptureAsync(() => _session.InvokeDeviceAccess(teamId, mostReliableMacAddress, Environment.MachineName));
            return result.Result;
        }

        public async System.Threading.Tasks.Task RevokeCurrentDevice(TeamId teamId)
        {
            // Detached first so the notifications caused by this revoke no longer reach this
            // manager's handlers.
            UnsubscribeToDeviceAccessEvents();

            var activeTeamDevices = userDevicesList.Find(d => d.team_id == teamId);
            var thisDevice = activeTeamDevices?.devices.Find(dev => dev.device_id == mostReliableMacAddress);

            // Revokes only when the cached list for the team contains this machine; the log line
            // is written either way.
            if (thisDevice != null)
            {
                await RevokeDeviceAccess(teamId, mostReliableMacAddress);
            }
            Logger.GetLogger<DeviceLimitManager>().Information("Current device was revoked");
        }

        /// <summary>
        /// A null currentTeamDevices means the user has no list for this team yet, so registration
        /// is attempted without a limit check and a null reply is only logged. A non-null list must
        /// first pass CheckDeviceTeamAccessAvailability.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> HandleDeviceAccess(TeamId teamId, RmpUserDevices currentTeamDevices)
        {
            if (currentTeamDevices != null)
            {
                if (CheckDeviceTeamAccessAvailability(currentTeamDevices, teamId, mostReliableMacAddress))
                {
                    // register device in team
                    var userDevices = await InvokeDeviceAccess(teamId);
                    UpdateUserDevices(userDevices);
                    return true;
                }
                else
                {
                    onSignInTeamIsFull?.Invoke(this, currentTeamDevices);
                    return false;
                }
            }

            {
                var userDevices = await InvokeDeviceAccess(teamId);
                if (userDevices == null)
                    Logger.GetLogger<DeviceLimitManager>()
                        .Warning($"InvokeDeviceAccess for mac: {mostReliableMacAddress} in team: {teamId}, failed");

                UpdateUserDevices(userDevices);
            }

            return true;
        }

        /// <summary>
        /// Returns the user's device whose time_invoked is nearest to now, in either direction, or
        /// null when the user has no devices.
        /// </summary>
        public RmpDevice GetActiveUserDevice()
        {
            var userDevices = GetUserDevices();
            RmpDevice closestDevice = null;
            DateTime? closestInvokeTime = null;
            float closestDist = long.MaxValue;
            foreach (var d in userDevices)
            {
                float dist = EntityMathematics.Mathf.Abs(d.time_invoked.Ticks - DateTime.Now.Ticks);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestInvokeTime = d.time_invoked;
                    closestDevice = d;
                }
            }

            return closestDevice;
        }

        /// <summary>
        /// Flattens the devices of every cached entry whose user_id matches the session user,
        /// across all teams.
        /// </summary>
        public List<RmpDevice> GetUserDevices()
        {
            var devices = new List<RmpDevice>();
            var teamUserDevices = userDevicesList;
            foreach (var userDevice in teamUserDevices)
            {
                if (userDevice.user_id != _session.userId)
                    continue;

                foreach (var device in userDevice.devices)
                {
                    devices.Add(device);
                }
            }

            return devices;
        }

        /// <summary>
        /// Handles selection of another's team and returns bool indicating success.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> HandleSelectTeam(TeamId teamId)
        {
            // The refresh already prunes timed-out devices, so the counts below only see devices
            // invoked within the last hour.
            await RefreshUserDevicesList(teamId);

            var devices = userDevicesList.Find(d => d.team_id == teamId);
            if (devices != null && devices.devices.Count > 0)
            {
                var currentDevice = devices.devices.Find(d => d.device_id == mostReliableMacAddress);
                if (currentDevice != null)
                {
                    // Removes this machine from the cached list only, so the limit check counts
                    // other devices. With limit 3 and three other devices, 3 >= 3 and a revoke
                    // request goes to the one invoked earliest.
                    devices.devices.Remove(currentDevice);
                }
                if (devices.devices.Count >= devices.device_limit)
                {
                    var revokeAccessToThis = devices.devices.OrderBy(d => d.time_invoked).First();
                    await RevokeDeviceRequest(teamId, revokeAccessToThis.device_id);
                }
                RmpUserDevices currentUserDevicesList =
                    userDevicesList.Find(d => d.team_id == teamId && d.user_id == _session.userId);
                // Revokes every device in the session user's entry for this team, which can
                // include this machine, before HandleDeviceAccess registers it again.
                await DisconnectAllUserDevices(currentUserDevicesList);
            }

            // Also reached when the team has no entry or an empty device list, skipping the
            // revokes above.
            return await HandleDeviceAccess(teamId, devices);
        }

        public void SubscribeToDeviceAccessEvents()
        {
            _session.notifier.onDeviceRevokeRequestReceived += Notifier_onDeviceRevokeRequestReceived;
            _session.notifier.onDeviceAccessChanges += Notifier_onDeviceAccessChanges;
        }

        public void UnsubscribeToDeviceAccessEvents()
        {
            _session.notifier.onDeviceRevokeRequestReceived -= Notifier_onDeviceRevokeRequestReceived;
            _session.notifier.onDeviceAccessChanges -= Notifier_onDeviceAccessChanges;
        }

        public RmpDevice GetCurrentDevice()
        {
            var devices = GetUserDevices();
            var currentDevice = devices.Find(device => device.device_id == mostReliableMacAddress);
            return currentDevice;
        }

        /// <summary>
        /// Returns true as soon as any cached device, in any team and for any user, has an id other
        /// than the MAC looked up here.
        /// </summary>
        public System.Threading.Tasks.Task<bool> HasUserOtherDevicesConnected()
        {
            string mostReliableMac = NetworkHelper.GetMostReliableMAC(null);
            foreach (var devices in userDevicesList)
            {
                foreach (var device in devices.devices)
                {
                    if (device.device_id != mostReliableMac)
                        return System.Threading.Tasks.Task.FromResult(true);
                }
            }

            return System.Threading.Tasks.Task.FromResult(false);
        }

        /// <summary>
        /// Collects the given user's devices invoked over an hour ago, except this machine, then
        /// revokes them under newUserDevices' team.
        /// </summary>
        public async System.Threading.Tasks.Task SanitizeUserDevicesList(UserId userId, RmpUserDevices newUserDevices)
        {
            var rmpDevices = new List<RmpDevice>();
            var userDevices = userDevicesList;
            foreach (var devices in userDevices)
            {
                if (devices.user_id != userId)
                    continue;

                foreach (var device in devices.devices)
                {
                    if ((DateTime.UtcNow.ToUniversalTime() - device.time_invoked.ToUniversalTime()).TotalHours >
                        TIME_BEFORE_INVOKED_DEVICE_IS_TIMED_OUT &&
                        device.device_id != mostReliableMacAddress)
                    {
                        rmpDevices.Add(device);
                    }
                }
            }

            // Revokes run in sequence. DEVICE_ACCESS_NOT_FOUND (already revoked) is tolerated, but any other API error stops the
            // remaining revokes.
            foreach (var device in rmpDevices)
            {
                try
                {
                    await RevokeDeviceAccess(newUserDevices.team_id, device.device_id);
                }
                catch (ApiException e)
                {
                    if (e.Result != ApiException.ApiResult.DEVICE_ACCESS_NOT_FOUND)
                        throw;
                }
            }
        }

        /// <summary>
        /// With limit 3, two registered devices give true; with three, true only if deviceId is one
        /// of them.
        /// </summary>
        bool CheckDeviceTeamAccessAvailability(RmpUserDevices currentTeamDevices, TeamId teamId, string deviceId)
        {
            if (currentTeamDevices.device_limit > currentTeamDevices.devices.Count)
            {
                return true;
            }
            else
            {
                foreach (var d in currentTeamDevices.devices)
                {
                    if (d.device_id == deviceId)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Null input is ignored; otherwise the first entry with the same team_id is replaced, or
        /// the entry is appended.
        /// </summary>
        private void UpdateUserDevices(RmpUserDevices toUpdate)
        {
            if (toUpdate == null)
                return;
            var index = userDevicesList.FindIndex(d => d.team_id == toUpdate.team_id);
            if (index == -1)
                userDevicesList.Add(toUpdate);
            else
                userDevicesList[index] = toUpdate;
        }

        private void Notifier_onDeviceRevokeRequestReceived(object sender, RmpRevokeDeviceRequest e)
        {
            // Subscribers are notified before the device is removed from the cache; a missing team
            // or device leaves the cache unchanged.
            onRevokeDeviceRequest?.Invoke(this, e);
            RmpUserDevices userDevices = userDevicesList.Find(d => d.team_id == e.team_id);
            RmpDevice deviceToRemove = userDevices?.devices.Find(d => d.device_id == e.device_id);
            userDevices?.devices.Remove(deviceToRemove);
        }

        private void Notifier_onDeviceAccessChanges(object sender, RmpUserDevices e)
        {
            // The cache is updated first so onDeviceAccessChanges subscribers read the new state.
            UpdateUserDevices(e);
            onDeviceAccessChanges?.Invoke(this, e);
        }

        private async System.Threading.Tasks.Task DisconnectAllUserDevices(RmpUserDevices userDevices)
        {
            if (userDevices == null)
                return;

            // Iterates a copy of the devices; revokes run in sequence, tolerating
            // DEVICE_ACCESS_NOT_FOUND and stopping on any other API error.
            foreach (var device in userDevices.devices.ToList())
            {
                try
                {
                    await RevokeDeviceAccess(userDevices.team_id, device.device_id);
                }
                catch (ApiException e)
                {
                    if (e.Result != ApiException.ApiResult.DEVICE_ACCESS_NOT_FOUND)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
