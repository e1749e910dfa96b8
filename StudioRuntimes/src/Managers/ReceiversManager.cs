/*
 * Owns the runtime's receivers: the Wi-Fi and USB managers when they are given, a face-capture
 * receiver and an entity-world receiver each on its own UDP transport, and any plugin receivers
 * added later. Every receiver is kept in one list, so StopAllReceivers and Dispose act on all of
 * them in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DeviceLibrary.implementation.wifi;
using DeviceLibrary.Interfaces;
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using Entities.Helper;
using Entities.Persistence.Serializer;

namespace StudioRuntimes.Managers
{
    public class ReceiversManager : IDisposable
    {
        public readonly IWiFiManager WifiManager;
        public readonly IUSBManager USBManager;
        public readonly FaceCaptureReceiver FaceCaptureReceiver;
        public readonly EntityWorldReceiver EntityWorldReceiver;

        /// <summary>
        /// Keyed by plugin ID; Dictionary.Add throws on a repeated ID before the receiver joins the
        /// shared list.
        /// </summary>
        public readonly Dictionary<int, IDataReceiver> PluginReceivers = new Dictionary<int, IDataReceiver>();

        private readonly List<IReceiver> _receivers = new List<IReceiver>();

        public ReceiversManager(IWiFiManager wifiManager, IUSBManager usbManager)
        {
            // Either manager may be null (runtimes without devices); only the given ones are run.
            WifiManager = wifiManager;
            USBManager = usbManager;

            if (WifiManager != null) _receivers.Add(WifiManager);
            if (USBManager != null) _receivers.Add(USBManager);

            FaceCaptureReceiver = new FaceCaptureReceiver(new UdpTransport());
            // Only the entity-world receiver gets a serializer; the face-capture receiver takes
            // just a transport.
            EntityWorldReceiver = new EntityWorldReceiver(new HeaderLZ4MessagePackDataSerializer(), new UdpTransport());
            _receivers.Add(FaceCaptureReceiver);
            _receivers.Add(EntityWorldReceiver);
        }

        /// <summary>
        /// Sets and starts the Plugin Receiver and stores it in the list 
        /// </summary>
        /// <param name="dataReceiver"> For Unity this is a UdpReceiver, for UE this is a WebSocketReceiver </param>
        public IDataReceiver AddANewPluginReceiver(int pluginID, IDataReceiver dataReceiver)
        {
            if (dataReceiver is null) { throw new ArgumentNullException(nameof(dataReceiver)); }

            PluginReceivers.Add(pluginID, dataReceiver);
            _receivers.Add(dataReceiver);
            return dataReceiver;
        }

        /// <summary>
        /// Aborts receivers one at a time and awaits each, so a slow Abort delays the ones after it
        /// and a throwing Abort ends the loop.
        /// </summary>
        public async Task StopAllReceivers()
        {
            foreach (IReceiver receiver in _receivers)
                await receiver.Abort();
        }

        private bool _disposedValue;

        /// <summary>
        /// Guarded by _disposedValue, so calling it again does nothing; the aborts are started
        /// without being awaited, and each receiver is then disposed without waiting for them to
        /// finish.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    TaskHelper.FireAndForgetExecute(StopAllReceivers());

                    // Dispose Receivers
                    foreach (IReceiver receiver in _receivers)
                        receiver.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
