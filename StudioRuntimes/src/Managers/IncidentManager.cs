/*
 * Keeps an ordered list of service incidents and scheduled maintenances from the public status API
 * and picks one active status event to surface. `Initialize` fetches both lists concurrently and
 * sorts them, then chooses the active event. Incidents that arrive after `SubscribeToIncidents`
 * are appended, and the choice is made again. Fetch failures are logged and treated as empty
 * lists, so startup continues without status data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Helper;
using Flurl.Util;
using GarmeDor;
using GarmeDor.models;
using GarmeDor.models.auth;
using Serilog;

namespace StudioRuntimes.Managers
{
    public class IncidentManager : IIncidentManager
    {
        private List<RmpIncident> _rmpIncidentList = new List<RmpIncident>();
        private List<RmpMaintenance> _rmpMaintenanceList = new List<RmpMaintenance>();
        private readonly RmpPublicApi _rmpPublicApi;
        private readonly ILogger _logger;

        public event EventHandler<IStatusEvent> onActiveStatusEventUpdated;
        
        public IStatusEvent ActiveStatusEvent { get; private set; }

        public IncidentManager(ILogger logger, AuthEnvironment env)
        {
            _logger = logger;
            _rmpPublicApi = new RmpPublicApi(_logger, env);
        }
        
        public async Task Initialize()
        {
            Task<List<RmpIncident>> incidents = ListIncidents();
            Task<List<RmpMaintenance>> maintenances = ListMaintenances();
            
            // Both fetch methods catch their own exceptions, so `WhenAll` completes and the awaits
            // below only collect results.
            await Task.WhenAll(incidents, maintenances);
            
            _rmpIncidentList = await incidents;
            // Sorting ascending by time puts the latest incident and the earliest maintenance at
            // the ends that `UpdateActiveStatusEvent` reads from.
            _rmpIncidentList.Sort((p1, p2) => p1.created_at.CompareTo(p2.created_at));
            _rmpMaintenanceList = await maintenances;
            _rmpMaintenanceList.Sort((p1, p2) => p1.time_start.CompareTo(p2.time_start));
            UpdateActiveStatusEvent();
        }
        
        public void Dispose()
        {
            UnsubscribeToIncidents();
            _rmpPublicApi.Dispose();
        }
        
        internal void SubscribeToIncidents()
        {
            // The subscription task is not awaited, so `SubscribeToIncidents` returns before the
            // subscription is established.
            TaskHelper.FireAndForgetExecute(_rmpPublicApi.SubscribeToIncidentEvents(RmpPublicApi_OnIncidentReceived));
        }
        
        internal void UnsubscribeToIncidents()
        {
            _rmpPublicApi.UnsubscribeToIncidentEvents();
        }
        
        private void UpdateActiveStatusEvent()
        {
            ActiveStatusEvent = null;
            // An incident takes priority over maintenance. The last entry with a severity other
            // than `None` wins, which after sorting is the most recently created one.
            ActiveStatusEvent = _rmpIncidentList.LastOrDefault(incident => incident.Severity != RmpIncidentSeverity.None);

            if (ActiveStatusEvent != null)
            {
                // Listeners are notified only when an event is found. If the active event falls
                // back to null, no notification is sent.
                onActiveStatusEventUpdated?.Invoke(this, ActiveStatusEvent);
            }
            else
            {
                ActiveStatusEvent = _rmpMaintenanceList.Where(maintenance =>
                {
                    long timeNow = TimeHelper.ToUnixTimeSeconds(DateTime.UtcNow);
                    // A maintenance is active from its `notify_at` time up to, but not including,
                    // `time_end`, compared in Unix seconds. For example, with `notify_at` 1000 and
                    // `time_end` 2000, a time of 1999 matches and 2000 does not.
                    return timeNow >= maintenance.notify_at && timeNow < maintenance.time_end;

                }).FirstOrDefault();

                if (ActiveStatusEvent != null)
                {
                    onActiveStatusEventUpdated?.Invoke(this, ActiveStatusEvent);
                }
            }
        }
        
        private async Task<List<RmpIncident>> ListIncidents()
        {
            try
            {
                return await _rmpPublicApi.ListIncidents(true);
            }
            catch (Exception exception)
            {
                _logger.Warning(exception, "Failed to retrieve list of incidents");
            }
            return new List<RmpIncident>();
        }

        private async Task<List<RmpMaintenance>> ListMaintenances()
        {
            try
            {
                return await _rmpPublicApi.ListMaintenances(true);
            }
            catch (Exception exception)
            {
                _logger.Warning(exception, "Failed to retrieve list of maintenances");
            }
            return new List<RmpMaintenance>();
        }
        
        private void RmpPublicApi_OnIncidentReceived(RmpIncident incident)
        {
            // A pushed incident is appended without re-sorting. Because `LastOrDefault` scans from
            // the end, it wins if its severity is not `None`.
            _rmpIncidentList.Add(incident);
            UpdateActiveStatusEvent();
        }
    }
}
