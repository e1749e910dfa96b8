/*
 * Links trigger packets to recording in a world. Incoming packets reach OnDataProcessed through
 * the receiver's event and call the start or stop action given to SetWorld. When sending is
 * enabled, the world's own start and stop recording events are broadcast as packets. Requests to
 * turn receiving on or off are queued and handled by a background loop. The loop collapses queued
 * requests to the newest one and skips any that match the current state and port.
 */
using Entities.Abstractions.Helper;
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.Notifications;
using Entities.Persistence.Serializer;
using EntityTypes.CommandApiTypes;
using EntityTypes.Enums;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;

namespace StudioRuntimes.TriggerMessages
{
    public class TriggerMessagesServer : ITriggerMessages, IDisposable
    {
        public const int DEFAULT_TRIGGER_PORT = 14047;

        ILogger _logger;
        Entities.Persistence.World _world = null;
        Action<CommandAPIRecordingInput> _triggerStartRecording = null;
        Action<CommandAPIRecordingInput> _triggerStopRecording = null;
        /// <summary>
        /// Written into each outgoing packet, and increased only after a send completes without
        /// throwing.
        /// </summary>
        int _triggerPacketId = 0;

        /// <summary>
        /// Port and state of the last successful listen; the queue loop compares each request
        /// against these two values.
        /// </summary>
        int _lastPort = DEFAULT_TRIGGER_PORT;
        bool _lastReceiverState = false;

        public bool receiveTriggerMessages => receiver.isListening;
        public int triggerPort { get; private set; } = DEFAULT_TRIGGER_PORT;
        public bool sendTriggerMessages { get; private set; }  = false;

        bool _isProcessingChanges = false;
        ConcurrentQueue<bool> _stateChangeRequests = new ConcurrentQueue<bool>();

        public TriggerMessagesReceiver receiver { get; private set; }

        public TriggerMessagesServer(ILogger logger)
        {
            _logger = logger?.ForContext<TriggerMessagesServer>() ?? Entities.Abstractions.Helper.Logger.GetLogger().ForContext<TriggerMessagesServer>();
            // The receiver gets the current process ID so that packets this process sent can be
            // recognised and dropped when they arrive.
            int ID = Process.GetCurrentProcess().Id;
            receiver = new TriggerMessagesReceiver(ID);
        }

        public void Dispose()
        {
            if (receiver != null)
            {
                receiver.Abort();
                receiver.Dispose();
            }
            // Passing nulls unsubscribes from the current world and resets both actions to no-ops.
            SetWorld(null, null, null);
        }

        public void UpdateTriggerMessagesData(bool sendTriggerMessages, bool receiveTriggerMessages, int triggerPort)
        {
                // The port is stored before the state request is queued, so the loop sees it; a
                // new port with receiving still on fails the skip check, and listening is started
                // again on that port.
                this.triggerPort = triggerPort;
                this.sendTriggerMessages = sendTriggerMessages;
                SetReceiverRunningState(receiveTriggerMessages);
        }

        public void StopTriggerMessages()
        {
            sendTriggerMessages = false;
            SetReceiverRunningState(false);
        }

        //listen for project changes - if it's different - invoke start/stop actions
        public void SetWorld(Entities.Persistence.World mainWorld, Action<CommandAPIRecordingInput> triggerStartRecordingAction, Action<CommandAPIRecordingInput> triggerStopRecordingAction)
        {
            //release previous world if needed
            if (_world != null)
            {
                _world.OnStartRecording -= OnWorldStartRecording;
                _world.OnStopRecording -= OnWorldStopRecording;
            }

            //apply new data
            _world = mainWorld;
            // Null actions are replaced with empty lambdas so OnDataProcessed can call them
            // without checking.
            _triggerStartRecording = triggerStartRecordingAction ?? ((CommandAPIRecordingInput CommandAPIRecordingInput) => { });
            _triggerStopRecording = triggerStopRecordingAction ?? ((CommandAPIRecordingInput CommandAPIRecordingInput) => { });

            //use new world if we have one
            if (_world != null)
            {
                _world.OnStartRecording += OnWorldStartRecording;
                _world.OnStopRecording += OnWorldStopRecording;
            }
        }

        void SetReceiverRunningState(bool state)
        {
            // Add request to queue and mark flag if we are need to init comparing of requests
            _stateChangeRequests.Enqueue(state);

            // If processing start queue processing
            if (!_isProcessingChanges)
                TaskHelper.FireAndForgetExecute(StartRunningReceiverStateQueue());
        }

        async Task StartRunningReceiverStateQueue()
        {
            _isProcessingChanges = true;
            // Process requests while we have new one
            while (_stateChangeRequests.TryDequeue(out var state))
            {
                // Ignore request if we have more new ones than current one
                if (!_stateChangeRequests.IsEmpty)
                    while (_stateChangeRequests.TryDequeue(out var tempState))
                        state = tempState;

                // Ignore request if we have same state as target
                if (_lastReceiverState == state && _lastPort == triggerPort)
                    continue;

                await SetBroadcasting(state);
            }
            _isProcessingChanges = false;
        }

        async Task SetBroadcasting(bool isEnabled)
        {
            if (isEnabled)
            {
                // If starting fails, the stored state and port stay unchanged, so a later
                // identical request tries again.
                if (!await receiver.StartBroadcastListening(triggerPort))
                    return;
                // Removing the handler before adding it keeps exactly one subscription, even when
                // listening is started repeatedly.
                receiver.onDataProcessed -= OnDataProcessed;
                receiver.onDataProcessed += OnDataProcessed;
                _lastPort = triggerPort;
                _lastReceiverState = true;
            }
            else
            {
                receiver.onDataProcessed -= OnDataProcessed;
                // Disabling leaves _lastPort unchanged; only the stored state becomes false.
                await receiver.Abort();
                _lastReceiverState = false;
            }
        }

        void OnDataProcessed(object sender, DataTransportResult<CommandAPIRecordingInput> input)
        {
            // Only isStart decides which action runs; every packet without it goes to the stop
            // action.
            if (input.data.isStart)
            {
                _triggerStartRecording(input.data);
                return;
            }
            _triggerStopRecording(input.data);
        }

        void OnWorldStartRecording(object sender, CommandAPIRecordingInput args)
        {
            // The serializer chooses CaptureStart or CaptureStop from the input's isStart, so the
            // start and stop handlers share the same send call.
            if (sendTriggerMessages)
            {
                SendRecordingCommand(args);
            }
        }

        void OnWorldStopRecording(object sender, CommandAPIRecordingInput args)
        {
            if (sendTriggerMessages)
            {
                SendRecordingCommand(args);
            }
        }

        /// <summary>
        /// Callers do not wait for this send; failures are logged and shown as a debug-only
        /// notification and are not passed on to the caller.
        /// </summary>
        async void SendRecordingCommand(CommandAPIRecordingInput input)
        {
            try
            {
                input.packetId = _triggerPacketId;
                // Broadcasts to the port one above the default, not to triggerPort, whatever port
                // is configured. The "TriggerMessages.BroadcastAddress" setting can point it elsewhere.
                await receiver.Send(input, new IPEndPoint(IPAddress.Parse(Jalvorix.Configuration.SettingsManager.Current.GetValue("TriggerMessages.BroadcastAddress", IPAddress.Broadcast.ToString())), DEFAULT_TRIGGER_PORT + 1));
                // Because the increment comes after the await, a failed send reuses the same
                // packet ID on the next attempt.
                _triggerPacketId += 1;
            }
            catch (Exception e)
            {
                _logger?.Error($"[{DateTime.Now}] responce - {e.Message}");
                NotificationSystem.Log("Failed to send the UDP trigger message recording command", NotificationType.Error, debugOnly: true);
            }
        }
    }
}
