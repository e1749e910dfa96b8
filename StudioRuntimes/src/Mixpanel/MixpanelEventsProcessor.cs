/*
 * Background sender that moves stored analytics events from the database to the public API in
 * batches. A single polling loop runs at a time, tied to the current cancellation source. Each
 * pass refills the queue when it is empty, then posts batches until the queue is empty or the pass
 * is cancelled. Every batch result, including a thrown exception counted as a failure, is handed
 * back to the database along with the batch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EntityTypes;
using GarmeDor;
using GarmeDor.models.inputs;
using Serilog;

namespace StudioRuntimes.Mixpanel
{
	public class MixpanelEventsProcessor
	{
		private CancellationTokenSource _cancellationTokenSource;
		private readonly MixpanelDatabase _mixpanelPersistence;
		private readonly IPublicApi _publicApi;
		private readonly TimeSpan _intervalBetweenChecks;
		private readonly int _batchSize;
		private readonly ILogger _logger;

		/// <summary>
		/// False when no source exists, which is the state after Stop or before the first Start.
		/// </summary>
		public bool IsListeningForNewEvents => _cancellationTokenSource?.IsCancellationRequested == false;

		private readonly object _workerLock = new object();

		public MixpanelEventsProcessor(
			MixpanelDatabase mixpanelPersistence,
			IPublicApi publicApi,
			TimeSpan intervalBetweenChecks,
			int batchSize = 50,
			ILogger logger = null)
		{
			_mixpanelPersistence = mixpanelPersistence;
			_publicApi = publicApi;
			_logger = logger;
			_batchSize = batchSize;
			_intervalBetweenChecks = intervalBetweenChecks;
		}


		public void StartListeningForNewMixpanelEvents()
		{
			lock (_workerLock)
			{
				// Cancels any previous loop before starting a new one, so restarting never leaves
				// two loops running.
				StopListeningForNewMixpanelEvents();
				ListenForNewMixpanelEvents();
			}
		}

		public void StopListeningForNewMixpanelEvents()
		{
			lock (_workerLock)
			{
				_cancellationTokenSource?.Cancel();
				// Clearing the field makes IsListeningForNewEvents read false and lets a later
				// Start create a fresh source.
				_cancellationTokenSource = null;
			}
		}


		private void ListenForNewMixpanelEvents()
		{
			_cancellationTokenSource = new CancellationTokenSource();
			var token = _cancellationTokenSource.Token;
			// The loop captures the token rather than the field, so cancelling a source stops
			// exactly the loop that was started with it.
			Task.Run(async () =>
			{
				while (!token.IsCancellationRequested)
				{
					try
					{
						await SendEvents(token);
						// A failed send skips this delay, so after a logged error the next pass
						// starts immediately.
						await Task.Delay(_intervalBetweenChecks, token);
					}
					catch (OperationCanceledException)
					{
						// Ignore this error as it is on purpose.
					}
					catch (Exception ex)
					{
						_logger?.Error(ex, "Worker thread threw exception");
					}
				}
			});
		}

		internal async Task SendEvents(CancellationToken cancellationToken = default)
		{
			// Reads from the database only when the in-memory queue is empty.
			if (!_mixpanelPersistence.QueueHasEventsStored())
			{
				// The queue does not have events stored. We should search the database for some events.
				await _mixpanelPersistence.
					RefreshQueueFromDatabase(200, cancellationToken);
			}

			// Cancellation is checked only between batches; a batch already being posted still
			// runs to completion.
			while (_mixpanelPersistence.QueueHasEventsStored() && !cancellationToken.IsCancellationRequested)
			{
				var trackingEvents = await _mixpanelPersistence.GetFirstEventsFromQueue(_batchSize);
				var trackingEventsArray = new RmpMixpanelInput[trackingEvents.Count];
				for (var i = 0; i < trackingEvents.Count; i++)
				{
					var trackingEvent = trackingEvents[i];
					trackingEventsArray[i] = trackingEvent.rmpMixPanelInput;
				}

				var batchInput = new RmpBatchEventInput { events = trackingEventsArray };
				try
				{
					// This resolves to the private overload that takes a batch input, not a
					// recursive call to this method.
					var result = await SendEvents(batchInput);
					await HandleBatchEventsPostResult(trackingEvents, result);
				} catch (Exception ex)
				{
					_logger?.Verbose(ex, "Failed to send events.");
					// A thrown exception is reported to the database as a failed post, just like a
					// false result.
					await HandleBatchEventsPostResult(trackingEvents, false);
				}
			}
		}

		private async Task<bool> SendEvents(RmpBatchEventInput input)
		{
			return await _publicApi.TrackEvents(input);
		}

		private async Task HandleBatchEventsPostResult(List<RmpMixPanelInputWithUID> trackingEvents, bool success)
		{
			await _mixpanelPersistence.RemoveEvents(trackingEvents, success);
		}
	}
}
