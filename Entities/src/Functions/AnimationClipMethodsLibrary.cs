/*
 * Picks a time to trim from the start of a clip by reading the second key of each time curve on
 * the clip's first layer and returning the most common of those times. It returns Time.zero when
 * the clip is null, has no layers, has no TimeAction on its first layer, or has no curve with more
 * than two keys.
 */
using System.Collections.Generic;

using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Curves;

using EntityTypes;

namespace Entities.Functions {
    public static class AnimationClipMethodsLibrary {
        public static Time CalculateTimeToTrimFirstFrame(AnimationClip clip) {
            Time timeToTrim = Time.zero;

            if (clip == null) return timeToTrim;
            if (clip.GetLayers().Count == 0) return timeToTrim;
            var timeLayer = clip.GetLayers()[0];
            if (!(timeLayer.action is TimeAction timeAction)) return timeToTrim;

            List<TimeCurve> timeCurves = timeAction.curves.GetAllCurves();

            var sampleTimes = new Dictionary<int, int>();
            int max = 0;

            foreach (TimeCurve timeCurve in timeCurves) {
                if (!(timeCurve.keyCount > 2)) continue;
                Time sampleTime = (Time)timeCurve.GetBaseKeyAt(1).GetTime();
                //fixing floating point precision issue
                int sampleTimeMS = (int)(sampleTime.GetSeconds()*1000f);
                int counter = 1;

                if (sampleTimes.ContainsKey(sampleTimeMS)) {
                    counter = sampleTimes[sampleTimeMS] + 1;
                    sampleTimes[sampleTimeMS] = counter;
                }
                else sampleTimes.Add(sampleTimeMS, counter);

                // Strict greater-than keeps the first time to reach a count, and a later time wins
                // only by exceeding it; e.g. second keys at 33, 33 and 50 ms return the 33 ms
                // time, unrounded.
                if (counter > max) {
                    timeToTrim = sampleTime;
                    max = counter;
                }
            }

            return timeToTrim;
        }
    }
}
