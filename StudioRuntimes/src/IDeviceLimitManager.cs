/*
 * Declares how the runtime tracks a user's devices for a team: refreshing and exposing the device
 * list, revoking or requesting access for devices by string id, and events for a full team at
 * sign-in, a revoke request and changed device access. Device access events are subscribed and
 * unsubscribed through a pair of calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes
{
    public interface IDeviceLimitManager
    {
        event EventHandler<RmpUserDevices> onSignInTeamIsFull;
        event EventHandler<RmpRevokeDeviceRequest> onRevokeDeviceRequest;
        event EventHandler<RmpUserDevices> onDeviceAccessChanges;

        Entities.Abstractions.Generics.EventList<RmpUserDevices> userDevicesList { get; }
        string mostReliableMacAddress { get; }

        Task<List<RmpUserDevices>> RefreshUserDevicesList(TeamId teamId);
        /// <summary>
        /// Both revoke calls take a team and a device id and return a bool.
        /// </summary>
        Task<bool> RevokeDeviceAccess(TeamId teamId, string deviceId);
        Task<bool> RevokeDeviceRequest(TeamId teamId, string deviceId);
        Task<RmpUserDevices> InvokeDeviceAccess(TeamId teamId);
        Task RevokeCurrentDevice(TeamId teamId);
        RmpDevice GetActiveUserDevice();
        List<RmpDevice> GetUserDevices();
        /// <summary>
        /// Returns a bool for the team being selected.
        /// </summary>
        Task<bool> HandleSelectTeam(TeamId teamId);
        void SubscribeToDeviceAccessEvents();
        void UnsubscribeToDeviceAccessEvents();
        RmpDevice GetCurrentDevice();
        Task<bool> HasUserOtherDevicesConnected();
        /// <summary>
        /// Takes a user id and a fresh RmpUserDevices to reconcile against.
        /// </summary>
        Task SanitizeUserDevicesList(UserId userId, RmpUserDevices newUserDevices);
    }
}
