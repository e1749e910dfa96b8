/*
 * Resamples a stream of sensor hub frames onto a fixed time grid. AddFrame queues frames in
 * increasing time order, and each PullSubStepFrame advances the output lastComputedFrame by at
 * most one grid step, copying or blending queued frames. Grid time is baseTimeStamp plus
 * numberOfFrames periods. ReBase sets that origin, and CheckCurrentTimeStamp resnaps the step
 * count to the oldest queued frame when the count is unset or that frame lies more than half a
 * second ahead. GetNumberOfSteps reports how many whole periods lie between grid time and the
 * newest frame seen.
 */
using Entities.Abstractions.Generics;
using EntityMathematics;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.Animation.Actions.LiveActions
{
    public class SensorHubFrameQueueInterpolator
    {
        public const double FREQUENCY_DEFAULT = 100;
        public const double PERIOD_DEFAULT = 1 / FREQUENCY_DEFAULT;

        private CyclicQueue<SensorHubFrame> queue;
        
        public SensorHubFrame lastComputedFrame { get; private set; }

        /// <summary>
        /// Negative means no frame has been accepted yet.
        /// </summary>
        private TimeLong prevFrameTimeStamp = new TimeLong(-1d);
        
        /// <summary>
        /// Gap between the oldest queued frame and grid time above which CheckCurrentTimeStamp
        /// resnaps the grid.
        /// </summary>
        private TimeLong timestampThres = new TimeLong(0.5);
        /// <summary>
        /// Newest accepted frame time; GetNumberOfSteps counts periods up to it.
        /// </summary>
        private TimeLong targetTime = new TimeLong(-1d);
        /// <summary>
        /// Periods elapsed since baseTimeStamp; -1 means the grid is not placed yet, and
        /// GetCurrentTime counts it as 0.
        /// </summary>
        private int numberOfFrames = -1;
        private TimeLong baseTimeStamp = TimeLong.zero;

        private TimeLong period = new TimeLong(PERIOD_DEFAULT);

        public SensorHubFrameQueueInterpolator()
        {
            queue = new CyclicQueue<SensorHubFrame>(64, true);
            lastComputedFrame = new SensorHubFrame();
        }

        public bool AddFrame(ref SensorHubFrame frame)
        {
            //we fix a weird case when time can go back due to ntp sync bug
            if (prevFrameTimeStamp < Time.zero || Mathf.Abs(frame.TimeStamp.GetSeconds() - prevFrameTimeStamp.GetSeconds()) > 2)
            {
                prevFrameTimeStamp = frame.TimeStamp;
            }
            else if (frame.TimeStamp <= prevFrameTimeStamp)
            {
                // A frame within 2 s of the previous one but not after it, such as 10.01 after
                // 10.01, is dropped; a frame at 5.0 after 10.0 differs by more than 2 s, is
                // accepted, and resets the order check.
                return false;
            }

            prevFrameTimeStamp = frame.TimeStamp;
            // targetTime only grows, so after such a backward jump it keeps the later value.
            targetTime = TimeLong.Max(frame.TimeStamp, targetTime);
            queue.AddExchange(ref frame);
            return true;
        }

        public void SetFrequency(double frequency) => period = new TimeLong(1 / frequency);

        public TimeLong GetPeriodTime() => period;

        public void SetPeriod(TimeLong value) => period = value;

        /// <summary>
        /// Example: base 2.0 s, period 0.01 s and 30 frames give 2.30 s.
        /// </summary>
        public TimeLong GetCurrentTime() => baseTimeStamp + period * System.Math.Max(0, numberOfFrames);

        public int GetNumberOfSteps()
        {
            if (queue.GetCount() == 0)
                return 0;

            CheckCurrentTimeStamp();

            var currTimestamp = GetCurrentTime();
            
            // Truncates toward zero: target 2.345 s, current 2.30 s and period 0.01 s give 4
            // steps; the result is negative when the newest frame lies behind grid time.
            var numSteps = (int)((targetTime.GetTicks() - currTimestamp.GetTicks()) / period.GetTicks());

            return numSteps;
        }

        public bool IsQueueEmpty() => queue.GetCount() == 0;

        public void ReBase(TimeLong timestamp, SensorHubFrame baseFrame)
        {
            // Places the grid at timestamp with zero steps taken and seeds the output from
            // baseFrame stamped at that time.
            numberOfFrames = 0;
            SensorHubFrame.CopyFrom(baseFrame, lastComputedFrame);
            baseTimeStamp = timestamp;
            lastComputedFrame.TimeStamp = timestamp;
        }

        private void CheckCurrentTimeStamp()
        {
            var currTimestamp = GetCurrentTime();
            var firstFrame = queue.GetFirst();
            if (numberOfFrames < 0 || firstFrame.TimeStamp - currTimestamp > timestampThres)
            {
                var frequency = 1 / period.GetSecondsDouble();
                // Snaps to the grid point nearest the oldest frame, with ties rounded to even by
                // Math.Round: base 0, period 0.01 s and a frame at 3.456 s give 346 steps and grid
                // time 3.46 s; the output restarts as a copy of that frame stamped 3.46 s.
                numberOfFrames = (int)System.Math.Round((firstFrame.TimeStamp.GetSecondsDouble() - baseTimeStamp.GetSecondsDouble()) * frequency);
                lastComputedFrame = SensorHubFrame.CopyFrom(firstFrame);
                lastComputedFrame.TimeStamp = GetCurrentTime();
            }
        }
        
        public bool PullSubStepFrame()
        {
            if (queue.GetCount() == 0)
                return false;

            CheckCurrentTimeStamp();
            
            var anyFramePulled = false;

            while (queue.GetCount() > 0)
            {
                var firstFrame = queue.GetByIndex(0);
                var currTimestamp = GetCurrentTime();
                var timeDiff = firstFrame.TimeStamp - currTimestamp;
                var frameDist = firstFrame.TimeStamp - lastComputedFrame.TimeStamp;
                
                // A frame at grid time or at the output's own time is copied over and consumed; it
                // ends the pull only on the first step (numberOfFrames 0) or when it lies at least
                // one period after the previous output, within 0.0001, otherwise the loop moves on
                // to the next frame.
                if (timeDiff.IsZero() || frameDist.IsZero())
                {
                    SensorHubFrame.CopyFrom(firstFrame, lastComputedFrame);
                    queue.PopFirst();
                    if (numberOfFrames == 0 || frameDist >= period - 0.0001f)
                    {
                        anyFramePulled = true;
                        break;
                    }
                }
                else if (timeDiff < TimeLong.zero)
                {
                    // Frames already behind grid time are discarded.
                    queue.PopFirst();
                }
                else if (timeDiff < period)
                {
                    if (frameDist > TimeLong.zero)
                    {
                        // The ratio is the period divided by the output-to-frame gap: grid at
                        // 1.000 s, frame at 1.005 s and output at 0.980 s with period 0.01 s give
                        // 0.01 / 0.025 = 0.4 for the blend; a gap of one period or less clamps to
                        // 1, and the frame is copied and consumed instead.
                        var ratio = Mathf.Clamp01(period.GetSecondsDouble() / frameDist.GetSecondsDouble());
                        if (ratio >= 1)
                        {
                            SensorHubFrame.CopyFrom(firstFrame, lastComputedFrame);
                            queue.PopFirst();
                        }
                        else
                        {
                            SensorHubFrame.Lerp(lastComputedFrame, firstFrame, ratio);
                            if (timeDiff >= period - 0.0001f)
                            {
                                queue.PopFirst();
                                numberOfFrames++;
                                anyFramePulled = true;
                                break;
                            }
                        }
                    }

                    // A step is counted once the output lies more than one period, within 0.0001,
                    // past grid time.
                    if (lastComputedFrame.TimeStamp - currTimestamp > period - 0.0001f)
                    {
                        numberOfFrames++;
                        anyFramePulled = true;
                        break;
                    }
                }
                else
                {
                    if (frameDist > TimeLong.zero)
                    {
                        // The frame is at least one period ahead, so the ratio is the part of the
                        // output-to-frame gap still needed to reach the next grid point; grid and
                        // output at 1.00 s, frame at 1.03 s and period 0.01 s give 0.01 / 0.03 ≈
                        // 0.333.
                        var newRatio = (period.GetSecondsDouble() - (lastComputedFrame.TimeStamp.GetSecondsDouble() - currTimestamp.GetSecondsDouble())) / frameDist.GetSecondsDouble();
                        SensorHubFrame.Lerp(lastComputedFrame, firstFrame, Mathf.Clamp01(newRatio));
                        if (newRatio > 0.9999f)
                        {
                            queue.PopFirst();
                        }
                    }

                    // This branch always takes exactly one step and keeps the frame queued unless
                    // the ratio reached it.
                    numberOfFrames++;
                    anyFramePulled = true;
                    break;
                }
            }

            return anyFramePulled;
        }
    }
}
