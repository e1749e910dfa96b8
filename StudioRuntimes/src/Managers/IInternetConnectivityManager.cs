using System;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Declares a connectivity watcher whose checking is started and stopped explicitly, with
    /// changes arriving as a bool.
    /// </summary>
    public interface IInternetConnectivityManager : IDisposable
    {
        event EventHandler<bool> onInternetConnectivityChanged;

        bool hasInternetConnectivity { get; }

        void StartCheckingForInternetConnectivityChange();
        void StopCheckingForInternetConnectivityChange();
    }
}
