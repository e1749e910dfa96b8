/*
 * Computes the duration at stop from the reference times when a positive stop time is given.
 * Otherwise it uses the Stopwatch ticks elapsed since StartRecording.
 */
using System.Diagnostics;
using EntityTypes;

namespace Entities.Helper
{
    public class RecordingDurationSystemTime : RecordingDurationProvider
    {
        public override void StopRecording(TimeLong referenceStopTime)
        {
            base.StopRecording(referenceStopTime);

            if (referenceStopTime > TimeLong.zero)
                duration = referenceStopTime - referenceStartTime;  // use reference stop time - use this only in record mode
            else
            {
                var stop = Stopwatch.GetTimestamp();
                duration = new TimeLong((stop - recordingSystemStart) / (double)Stopwatch.Frequency);
            }

            // For example, with a start of 2 s, a stop of zero and 5 s elapsed, duration is 5 and
            // the reference stop is 7.
            this.referenceStopTime = referenceStartTime + duration;
        }

    }
}
