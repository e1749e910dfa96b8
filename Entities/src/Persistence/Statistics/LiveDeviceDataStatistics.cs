/*
 * Per-device event tally for one userDeviceID. Each Report method adds one to its counter and
 * overwrites the matching latest-time field, so only the most recent occurrence time is kept.
 * Counters start at 0 and times at TimeLong.zero until the first matching report.
 */
using EntityTypes;

namespace Entities.Persistence.Statistics;

/// <summary>
///     Save the last occurance of the events
/// </summary>
public class LiveDeviceDataStatistics
{
    public string userDeviceID { get; private set; }

    public int numberOfDuplicatedPackets { get; private set; } = 0;
    /// <summary>
    /// The time values are public fields that any caller can assign, while the counters change only
    /// through the Report methods.
    /// </summary>
    public TimeLong latestDuplicatedPacketTime = TimeLong.zero;


    public int numberOfSyncIncompelete { get; private set; } = 0;
    public TimeLong latestSyncIncompleteTime = TimeLong.zero;


    public int numberOfInit { get; private set; } = 0;
    public TimeLong latestInitCallTimeStamp = TimeLong.zero;
    /// <summary>
    /// Only the duration of the latest init call is kept, not a total.
    /// </summary>
    public TimeLong latestInitCallDuration = TimeLong.zero;


    public int numberOfRewinds { get; private set; } = 0;
    public TimeLong latestRewindTimestamp = TimeLong.zero;


    public int numberOfDefinitionFrames { get; private set; } = 0;
    public TimeLong latestDefinitionTimestamp = TimeLong.zero;


    public LiveDeviceDataStatistics(string userDeviceID)
    {
        // Fixed at construction; it is the key under which LiveProductDataStatistics stores this
        // record.
        this.userDeviceID = userDeviceID;
    }

    public void ReportDuplicated(TimeLong packetTime)
    {
        numberOfDuplicatedPackets += 1;
        latestDuplicatedPacketTime = packetTime;
    }

    public void ReportSyncIncomplete(TimeLong packetTime)
    {
        numberOfSyncIncompelete += 1;
        latestSyncIncompleteTime = packetTime;
    }

    public void ReportInitCall(TimeLong packetTime, TimeLong callDuration)
    {
        numberOfInit += 1;
        latestInitCallTimeStamp = packetTime;
        latestInitCallDuration = callDuration;
    }

    public void ReportDefinitionFrame(TimeLong packetTime)
    {
        numberOfDefinitionFrames += 1;
        latestDefinitionTimestamp = packetTime;
    }

    public void ReportTimestampRewind(TimeLong packetTime)
    {
        numberOfRewinds += 1;
        latestRewindTimestamp = packetTime;
    }
}
