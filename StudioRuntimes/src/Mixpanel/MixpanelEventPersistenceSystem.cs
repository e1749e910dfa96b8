using System;
using System.Threading;
using System.Threading.Tasks;
using GarmeDor;
using GarmeDor.models.auth;
using Serilog;

namespace StudioRuntimes.Mixpanel
{
	public class MixpanelEventPersistenceSystem : IDisposable
	{
		/// <summary>
		/// Used whenever the requested polling interval is zero or negative.
		/// </summary>
		private const double DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS  = 5000;
		public MixpanelEventPublisherWithPersistence publisher { get; private set; }
		public MixpanelEventsProcessor processor { get; private set; }
		public MixpanelDatabase databaseManager { get; private set; }


		/// <summary>
		/// Preferred entry point: it builds the system and also creates the database and starts the
		/// background sender. A direct constructor call skips both until SetupInstance is run.
		/// </summary>
		public static async Task<MixpanelEventPersistenceSystem> CreateAndSetupNewInstance(ILogger logger, string databasePath, AuthEnvironment environment, double intervalBetweenChecksInMillis = DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS)
		{
			if (intervalBetweenChecksInMillis<=0)
			{
				intervalBetweenChecksInMillis = DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS;
			}
			var instance = new MixpanelEventPersistenceSystem(logger, databasePath, environment, intervalBetweenChecksInMillis);
			await instance.SetupInstance();
			return instance;
		}

		public MixpanelEventPersistenceSystem(ILogger logger, string databasePath, AuthEnvironment environment, double intervalBetweenChecksInMillis = DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS)
		{
			if (intervalBetweenChecksInMillis <= 0)
			{
				intervalBetweenChecksInMillis = DEFAULT_DELAY_BETWEEN_CHECKS_IN_MS;
			}
			// Events are stored in a local SQLite-style file named MixpanelEvents.db3 under the
			// given path. The publisher and the processor share this one database object: the
			// publisher writes to it and the processor reads from it.
			databaseManager = new MixpanelDatabase(
				databasePath: databasePath,
				databaseName: "MixpanelEvents.db3");

			publisher = new MixpanelEventPublisherWithPersistence(databaseManager);

			IPublicApi publicApi = new RmpPublicApi(logger, environment);
			// The processor posts stored events in batches of up to 50, polling again after each
			// interval.
			processor = new MixpanelEventsProcessor(
				mixpanelPersistence: databaseManager,
				publicApi: publicApi,
				intervalBetweenChecks: TimeSpan.FromMilliseconds(intervalBetweenChecksInMillis),
				batchSize: 50,
				logger: logger
			);
		}

		/// <summary>
		/// The database must exist before the processor starts reading from it, so the order of
		/// these two awaits matters.
		/// </summary>
		public async Task SetupInstance()
		{
			await databaseManager.CreateDatabaseIfNotExists();
			processor.StartListeningForNewMixpanelEvents();
		}

		/// <summary>
		/// Does a single send pass right away, without waiting for the polling interval.
		/// </summary>
		public async Task TryPostAllStoredEvents(CancellationToken cancellationToken)
		{
			await processor.SendEvents(cancellationToken);
		}

		/// <summary>
		/// Only stops the background loop; the database object is left as it is.
		/// </summary>
		public void Dispose()
		{
			processor.StopListeningForNewMixpanelEvents();
		}
	}
}
