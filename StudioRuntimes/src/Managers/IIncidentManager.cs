/*
 * Declares a holder for the active status event, with an async Initialize and an update event.
 */
using System;
using System.Threading.Tasks;
using GarmeDor.models;

namespace StudioRuntimes.Managers
{
    public interface IIncidentManager : IDisposable
    {
        event EventHandler<IStatusEvent> onActiveStatusEventUpdated;

        IStatusEvent ActiveStatusEvent { get; }

        Task Initialize();
    }
}
