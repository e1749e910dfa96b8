/*
 * Tracks whether the configured host answers an HTTP GET with a success status, and raises
 * onInternetConnectivityChanged when that answer flips. CreateAndStartAsync takes a first reading
 * and then starts a background loop on the thread pool. The loop polls at the online interval, or
 * at the smaller of the two intervals while offline. A differing reading is rechecked for up to
 * DurationToCheckBetweenStatesMS before the state and the event change. Stopping only clears a
 * flag, and a generation counter lets a restart retire the older loop, so a loop ends only after
 * its current request and delay finish.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using Entities.Helper;
using Jalvorix.Configuration;
using Serilog;

namespace StudioRuntimes.Managers
{
    public class InternetConnectivityManager : IInternetConnectivityManager, IDisposable
    {
        /// <summary>
        /// Default probe URL, used when the configuration or the
        /// Core:InternetConnectivityManager:Host setting gives no other host.
        /// </summary>
        private const string WEB_HOST = "https://ping.studio.example/";

        private const int CHECK_INTERVAL_MS = 60 * 1000; // 60 seconds
        private const int CHECK_INTERVAL_WHEN_OFFLINE_MS = 5 * 1000; // 5 seconds
        /// <summary>
        /// How long a differing reading keeps being rechecked before it is accepted as the new
        /// state.
        /// </summary>
        private const int DURATION_TO_CHECK_BETWEEN_STATES_MS = 1500;
        /// <summary>
        /// Becomes HttpClient.Timeout; a request that runs past it throws, and
        /// CheckForInternetConnectivityAsync turns that into false.
        /// </summary>
        private const int REQUEST_TIMEOUT_MS = 40 * 1000; // 40 seconds

        /// <summary>
        /// Raised with the new state only after a change lasts through the confirmation window; it
        /// is invoked on the polling thread, and exceptions from handlers are caught and logged by
        /// the loop, which keeps running.
        /// </summary>
        public event EventHandler<bool> onInternetConnectivityChanged;

        public bool hasInternetConnectivity { get; private set; }

        private bool _isCheckingForInternetConnectivity = false;
        /// <summary>
        /// Incremented on each start; a loop runs only while its captured value still matches, so
        /// calling Start again retires any earlier loop even though the shared flag is set back to
        /// true.
        /// </summary>
        private int _loopGeneration = 0;
        private readonly ILogger _logger;

        private readonly HttpClient _httpClient;
        private readonly Configuration _configuration;

        /// <summary>
        /// Awaits one check so that hasInternetConnectivity is correct before the caller gets the
        /// manager, then starts polling; this first reading raises no event.
        /// </summary>
        public static async Task<IInternetConnectivityManager> CreateAndStartAsync(ILogger logger, Configuration configuration)
        {
            var manager = new InternetConnectivityManager(logger, configuration);
            manager.hasInternetConnectivity = await manager.CheckForInternetConnectivityAsync();
            manager.StartCheckingForInternetConnectivityChange();
            return manager;
        }

        /// <summary>
        /// Takes the host from SettingsManager.Current and the other timings from the constants,
        /// apart from the given interval; it does not await a first check, so
        /// hasInternetConnectivity stays false until the background task's first request completes.
        /// </summary>
        [Obsolete("Use CreateAndStartAsync")]
        public static IInternetConnectivityManager CreateAndStart(int checkEveryIntervalMS = CHECK_INTERVAL_MS)
        {
            var manager = new InternetConnectivityManager(Logger.GetLogger(), new Configuration(SettingsManager.Current.GetValue("Core:InternetConnectivityManager:Host", WEB_HOST), checkEveryIntervalMS, CHECK_INTERVAL_WHEN_OFFLINE_MS, DURATION_TO_CHECK_BETWEEN_STATES_MS, REQUEST_TIMEOUT_MS));
            manager.StartCheckingForInternetConnectivityChange();
            return manager;
        }

        private InternetConnectivityManager(ILogger logger, Configuration configuration)
        {
            _logger = logger.ForContext<InternetConnectivityManager>();
            _configuration = configuration;
            // With UseCookies off, cookies set by the host are neither stored nor sent again on
            // later probes.
            _httpClient = new HttpClient(new HttpClientHandler
            {
                UseCookies = false,
            })
            {
                Timeout = TimeSpan.FromMilliseconds(configuration.RequestTimeoutMS),
            };
        }

        /// <summary>
        /// The stop clears the flag, but the loop that was already running is retired by the
        /// generation bump inside the task starter.
        /// </summary>
        public void StartCheckingForInternetConnectivityChange()
        {
            StopCheckingForInternetConnectivityChange();
            StartCheckingForInternetConnectivityChangeTask();
        }

        public void StopCheckingForInternetConnectivityChange()
        {
            _isCheckingForInternetConnectivity = false;
        }

        public void Dispose()
        {
            StopCheckingForInternetConnectivityChange();
        }

        private void StartCheckingForInternetConnectivityChangeTask()
        {
            _isCheckingForInternetConnectivity = true;
            int generation = System.Threading.Interlocked.Increment(ref _loopGeneration);
            Task.Run(async () =>
            {
                // A fresh reading at loop start is assigned directly without raising the event, so
                // the loop's first comparison is against a current value.
                this.hasInternetConnectivity = await CheckForInternetConnectivityAsync();

                // Both exit conditions are checked only here, after the previous delay has ended.
                while (_isCheckingForInternetConnectivity && generation == System.Threading.Volatile.Read(ref _loopGeneration))
                {
                    bool internetConnectivity = await CheckForInternetConnectivityAsync();
                    if (!hasInternetConnectivity.Equals(internetConnectivity))
                    {
                        long timeStarted = TimeHelper.Now();

                        // Keep polling every 50 ms: a reading that matches the old state ends this
                        // loop with no change, while readings that keep differing past the window
                        // break out. Example: 1500 ms window and 100 ms requests give about 150 ms
                        // per pass, so about ten differing readings in a row are needed.
                        while (!hasInternetConnectivity.Equals(internetConnectivity))
                        {
                            internetConnectivity = await CheckForInternetConnectivityAsync();

                            int timeDiff = TimeHelper.GetTimeDiffInMilliseconds(timeStarted);
                            if (timeDiff > _configuration.DurationToCheckBetweenStatesMS)
                            {
                                break;
                            }

                            await Task.Delay(50);
                        }

                        // Still differing here means every reading in the window disagreed with
                        // the old state.
                        if (!hasInternetConnectivity.Equals(internetConnectivity))
                        {
                            try
                            {
                                ChangeConnectivityState(internetConnectivity);
                            }
                            catch (Exception exception)
                            {
                                _logger.Error(exception, "Failed to propagate ChangeConnectivityState");
                            }
                        }
                    }

                    // With the defaults of 60000 and 5000 ms, an online manager waits 60 s and an
                    // offline one waits 5 s; an online interval set below the offline one is also
                    // used while offline.
                    await Task.Delay(hasInternetConnectivity
                        ? _configuration.CheckEveryIntervalMS
                        : Math.Min(_configuration.CheckIntervalWhenOfflineMS, _configuration.CheckEveryIntervalMS));
                }
            });
        }

        /// <summary>
        /// A non-success status returns false, and so does any exception, such as the timeout or a
        /// DNS or socket failure; only the status code of the response is read.
        /// </summary>
        private async Task<bool> CheckForInternetConnectivityAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync(_configuration.Host);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The state is set before the event fires, so handlers that read hasInternetConnectivity
        /// see the new value.
        /// </summary>
        private void ChangeConnectivityState(bool state)
        {
            this.hasInternetConnectivity = state;
            onInternetConnectivityChanged?.Invoke(this, hasInternetConnectivity);

            _logger.Information($"Internet connection state changed, is connected: {this.hasInternetConnectivity}");
        }

        /// <summary>
        /// Read-only settings for the manager; every value is fixed in the constructor.
        /// </summary>
        public class Configuration
        {
            /// <summary>
            /// Get Configuration from <see cref="ISettings"/>
            /// </summary>
            /// <param name="settings">"Assets/Config/settings.json"</param>
            /// <param name="prefix">config item path, "Core:InternetConnectivityManager"</param>
            public static Configuration Get(ISettings settings, string prefix)
            {
                // Each key falls back to its matching constant, so missing settings give the same
                // values as the constructor defaults.
                return new Configuration(settings.GetValue<string>($"{prefix}:Host", defaultValue: WEB_HOST),
                    settings.GetValue($"{prefix}:CheckEveryIntervalMS", defaultValue: CHECK_INTERVAL_MS),
                    settings.GetValue($"{prefix}:CheckIntervalWhenOfflineMS", defaultValue: CHECK_INTERVAL_WHEN_OFFLINE_MS),
                    settings.GetValue($"{prefix}:DurationToCheckBetweenStatesMS", defaultValue: DURATION_TO_CHECK_BETWEEN_STATES_MS),
                    settings.GetValue($"{prefix}:RequestTimeoutMS", defaultValue: REQUEST_TIMEOUT_MS)
                    );
            }

            public Configuration(
                string host = WEB_HOST,
                int checkEveryIntervalMS = CHECK_INTERVAL_MS,
                int checkIntervalWhenOfflineMS = CHECK_INTERVAL_WHEN_OFFLINE_MS,
                int durationToCheckBetweenStatesMS = DURATION_TO_CHECK_BETWEEN_STATES_MS,
                int requestTimeoutMS = REQUEST_TIMEOUT_MS)
            {
                CheckIntervalWhenOfflineMS = checkIntervalWhenOfflineMS;
                Host = host;
                CheckEveryIntervalMS = checkEveryIntervalMS;
                DurationToCheckBetweenStatesMS = durationToCheckBetweenStatesMS;
                RequestTimeoutMS = requestTimeoutMS;
            }

            public string Host { get; }

            public int CheckEveryIntervalMS { get; }

            public int CheckIntervalWhenOfflineMS { get; }

            public int DurationToCheckBetweenStatesMS { get; }

            public int RequestTimeoutMS { get; }

        }
    }
}
