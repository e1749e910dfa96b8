/*
 * Gathers live-data statistics at three levels: manager-wide timing and rate figures, per-product
 * records in a concurrent dictionary keyed by product ID, and per-device records reached through
 * each product. Every product-level Report method finds or creates the product record and forwards
 * to it. The world-update and live-forward reports overwrite their figures with the latest values
 * instead of accumulating them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Entities.Helper.Debugging;
using EntityTypes;
using Serilog;

namespace Entities.Persistence.Statistics;

public class LiveDataStatisticsManager
{
    private readonly ILogger logger;
    public readonly ConcurrentDictionary<int, LiveProductDataStatistics> productData;

    public LiveDataStatisticsManager(ILogger logger)
    {
        productData = new ConcurrentDictionary<int, LiveProductDataStatistics>();
        this.logger = logger.ForContext<LiveDataStatisticsManager>();
    }

    private SamplesCounter inputPacketsCounter = new SamplesCounter(100);
    /// <summary>
    /// Reads the rate exposed by the SamplesCounter that ReportReceivedPacket feeds.
    /// </summary>
    public int numberOfInputPackets => inputPacketsCounter.rate;

    public int updateRate { get; private set; } = 0;
    public int updateProcessingTime { get; private set; } = 0;
    public int inputPacketsProcessingTime { get; private set; } = 0;

    public int liveForwardRate { get; private set; } = 0;
    public int liveForwardBytesSend { get; private set; } = 0;
    public int liveForwardProcessingTime { get; private set; } = 0;


    public void ReportEmpty(int productID, TimeLong packetTime)
    {
        GetProduct(productID)
            .ReportEmpty(packetTime);
    }

    public void ReportDuplicated(int productID, string userDeviceID, TimeLong packetTime)
    {
        GetProduct(productID)
            .ReportDuplicated(userDeviceID, packetTime);
    }

    public void ReportSyncIncomplete(int productID, string userDeviceID, TimeLong packetTime)
    {
        GetProduct(productID)
            .ReportSyncIncomplete(userDeviceID, packetTime);
    }

    public void ReportInitialization(int productID, string userDeviceID, TimeLong packetTime, TimeLong duration)
    {
        GetProduct(productID)
            .ReportInitCall(userDeviceID, packetTime, duration);
    }

    public void ReportTimestampRewind(int productID, string userDeviceID, TimeLong packetTime)
    {
        GetProduct(productID)
            .ReportTimestampRewind(userDeviceID, packetTime);
    }

    public void ReportDefinitionFrame(int productID, string userDeviceID, TimeLong packetTime)
    {
        GetProduct(productID)
            .ReportDefinitionFrame(userDeviceID, packetTime);
    }

    public void ReportWorldUpdate(long timeMS, int evaluationRate)
    {
        // The long is cast to int unchecked, so a value above int.MaxValue wraps; for example,
        // 2147483648 becomes -2147483648.
        updateProcessingTime = (int)timeMS;
        updateRate = evaluationRate;
    }

    public void ReportReceivedPacket(int count)
    {
        inputPacketsCounter.IncrementBy(count);
    }

    public void ReportLiveForward(long timeMS, int bytesSend, int evaluationRate)
    {
        liveForwardProcessingTime = (int)timeMS;
        liveForwardBytesSend = bytesSend;
        liveForwardRate = evaluationRate;
    }

    private LiveProductDataStatistics GetProduct(int productID)
    {
        // Debug.Assert only runs in DEBUG builds, so elsewhere product ID 0 gets a record like any
        // other.
        Debug.Assert(productID != 0, "productID couldn't be null");

        // If two threads create the same product at once, TryAdd keeps the first record and
        // discards the other. The indexer then returns whichever was stored, so both callers
        // report into one record.
        if (!productData.ContainsKey(productID))
            productData.TryAdd(productID, new LiveProductDataStatistics(productID));

        return productData[productID];
    }
}
