/*
 * Statistics for one product. ReportEmpty takes no device ID, so empty packets are counted on the
 * product itself. Every other event goes to a per-device record in a concurrent dictionary keyed
 * by user device ID, created on that device's first report.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using EntityTypes;

namespace Entities.Persistence.Statistics;

/// <summary>
///     Save the last occurance of the events
/// </summary>
public class LiveProductDataStatistics
{
    public readonly ConcurrentDictionary<string, LiveDeviceDataStatistics> deviceData;
    public int productID { get; private set; }

    public int numberOfEmptyPackets { get; private set; } = 0;
    public TimeLong latestEmptyPacketTime { get; private set; } = TimeLong.zero;

    public LiveProductDataStatistics(int productID)
    {
        this.productID = productID;

        deviceData = new ConcurrentDictionary<string, LiveDeviceDataStatistics>();
        numberOfEmptyPackets = 0;
    }

    public void ReportEmpty(TimeLong packetTime)
    {
        numberOfEmptyPackets += 1;
        // Overwrites the previous time, so only the latest empty packet's time is kept.
        latestEmptyPacketTime = packetTime;
    }

    public void ReportDuplicated(string userDeviceID, TimeLong packetTime)
    {
        GetDevice(userDeviceID)
            .ReportDuplicated(packetTime);
    }

    public void ReportSyncIncomplete(string userDeviceID, TimeLong packetTime)
    {
        GetDevice(userDeviceID)
            .ReportSyncIncomplete(packetTime);
    }

    public void ReportInitCall(string userDeviceID, TimeLong packetTime, TimeLong duration)
    {
        GetDevice(userDeviceID)
            .ReportInitCall(packetTime, duration);
    }


    public void ReportTimestampRewind(string userDeviceID, TimeLong packetTime)
    {
        GetDevice(userDeviceID)
            .ReportTimestampRewind(packetTime);
    }

    public void ReportDefinitionFrame(string userDeviceID, TimeLong packetTime)
    {
        GetDevice(userDeviceID)
            .ReportDefinitionFrame(packetTime);
    }

    private LiveDeviceDataStatistics GetDevice(string userDeviceID)
    {
        // The assert runs only in DEBUG builds, and a null key still makes
        // ConcurrentDictionary.ContainsKey throw ArgumentNullException.
        Debug.Assert(userDeviceID != null, "userDeviceID couldn't be null");

        // Another thread may add the device between ContainsKey and TryAdd. TryAdd then returns
        // false, the new record is dropped, and the indexer returns the stored one.
        if (!deviceData.ContainsKey(userDeviceID))
            deviceData.TryAdd(userDeviceID, new LiveDeviceDataStatistics(userDeviceID));

        return deviceData[userDeviceID];
    }
}
