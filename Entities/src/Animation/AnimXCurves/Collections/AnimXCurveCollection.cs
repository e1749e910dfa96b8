using System;
using System.Collections.Generic;
using Entities.Helper;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves.Collections
{
    /// <summary>
    /// Represents a collection of animation curves, keyed by path.
    /// <list type="bullet|number|table">
    ///     <item>
    ///         <term>range</term>
    ///         <description>indicates the time range covered by the curves of this collection.</description>
    ///     </item>
    ///     <item>
    ///         <term>rate</term>
    ///         <description>represents the framerate of the animation</description>
    ///     </item>
    /// </list>
    /// Other curve information like frames of a specific curve can be queried via GetCurve
    /// </summary>
    [MessagePackObject()]
    public class AnimXCurveCollection : AnimationCurveCollection, ICurveCollectionRangeInfo
    {
        /// <summary>
        /// object for locking threads so the curve collection won't be edited while it is being accessed
        /// </summary>
        [IgnoreMember()] public readonly object curveThreadLock = new object();

        /// <summary>
        /// Taken before holding the locks of two collections at once, so they are always acquired under one guard
        /// </summary>
        [IgnoreMember()] internal static readonly object pairLock = new object();


        /// <summary>
        /// Serialized under the key "curves". Renaming the key breaks existing saved data.
        /// </summary>
        [Key("curves")]        internal  Dictionary<string, IAnimationCurve> pathedCurves          { get; set; } = new Dictionary<string, IAnimationCurve>();
 
        [IgnoreMember()]
        public TimeRangeLong range => new TimeRangeLong(GetStartTime(), GetEndTime());

        [IgnoreMember()]
        public TimeFrameRate rate => GetRate();

        /// <summary>
        /// Range and rate are cached and worked out lazily. This flag marks the cache as stale.
        /// </summary>
        [IgnoreMember()]
        private Boolean curvesNeedEvaluation { get; set; } = true;


        [IgnoreMember()]
        TimeRangeLong curvesRawRange { get; set; } = new TimeRangeLong();

        [IgnoreMember()]
        TimeFrameRate curvesRawRate { get; set; } = TimeFrameRate.invalid;

        /// <summary>
        /// This method should be called every time the caller modifies any curve in this collection in such a way that
        /// its duration would change. For example, appending a new curve which is longer than rest of the curves.
        /// Adding new curves could'be be known beforehand, so the explicit need of this method when so.
        /// </summary>
        public void RequestTimeRangeUpdate()
        {
            // Only marks the cache stale. The work happens on the next read of range or rate.
            curvesNeedEvaluation = true;
        }

        [IgnoreMember()] public override Int32 count => pathedCurves.Count;

        [IgnoreMember()]
        public override IEnumerable<String> paths => pathedCurves.Keys;

        public override IAnimationCurve GetBaseCurve(String path)
        {
            // Monitor locks are re-entrant, so GetCurve taking the same lock again does not
            // deadlock.
            lock (curveThreadLock)
            {
                return GetCurve(path);
            }
        }

        public override Boolean DoesCurveExist(String path)
        {
            lock (curveThreadLock)
            {
                return pathedCurves.ContainsKey(path);
            }
        }

        public override void RemoveCurveIfExists(String path)
        {
            lock (curveThreadLock)
            {
                // Other curves may hold references to the removed curve. These are cleared first
                // so no curve keeps pointing at it.
                if (pathedCurves.TryGetValue(path, out var curveToRemove))
                {
                    foreach (var curve in pathedCurves.Values)
                    {
                        curve.ClearReferences(curveToRemove);
                    }
                }
                pathedCurves.Remove(path);
            }
        }
        
        public IAnimationCurve GetCurve(String path)
        {
            lock (curveThreadLock)
            {
                if (pathedCurves.TryGetValue(path, out var curve))
                {
                    return curve;
                }

                return null;
            }
        }

        /// <summary>
        /// A duplicate path throws and leaves the collection unchanged. The curve is told its path
        /// only after it is stored.
        /// </summary>
        public String AddCurve(String path, IAnimationCurve curve)
        {
            lock (curveThreadLock)
            {
                // Path changes made this way do not mark the time range as stale, so the caller
                // must call RequestTimeRangeUpdate.
                if (DoesCurveExist(path))
                {
                    throw new Exception($"Curve for path '{path}' already exists");
                }

                pathedCurves.Add(path, curve);
                curve.SetPath(path);
                return path;
            }
        }

        /// <summary>
        /// The source curves are shared, not copied. A non-zero desireDuration trims them in place,
        /// which also changes the source collection. A zero desireDuration skips trimming.
        /// </summary>
        public void AddCurves(AnimXCurveCollection curves, TimeLong desireDuration)
        {
            // Locks the source first and then this collection, both under a shared guard so two
            // threads adding each collection into the other cannot wait on each other.
            lock (pairLock)
            lock (curves.curveThreadLock)
            {
                lock (curveThreadLock)
                {
                    foreach (var pair in curves.pathedCurves)
                    {
                        if (!desireDuration.IsZero())
                        {
                            pair.Value.TrimEnd(desireDuration);
                        }
                        // Dictionary.Add throws on a duplicate path. Curves added before the throw
                        // stay in place, and the range is not marked stale.
                        this.pathedCurves.Add(pair.Key, pair.Value);
                    }
                }
            }
            RequestTimeRangeUpdate();
        }

        public void CopyCurves(AnimXCurveCollection curves)
        {
            lock (pairLock)
            lock (curves.curveThreadLock)
            {
                lock (curveThreadLock)
                {
                    foreach (var pair in curves.pathedCurves)
                    {
                        // Each curve is copied, so later edits do not affect the source
                        // collection.
                        this.pathedCurves.Add(pair.Key, pair.Value.Copy());
                    }
                }
            }
            RequestTimeRangeUpdate();
        }

        public List<IAnimationCurve> GetAllCurves()
        {
            // Returns a snapshot. Adding or removing curves afterwards does not change the list.
            var res = new List<IAnimationCurve>();
            lock (curveThreadLock)
            {
                res.AddRange(pathedCurves.Values);
            }
            return res;
        }

        /// <summary>
        /// Return all the curves satisfying the given predicate
        /// </summary>
        public List<IAnimationCurve> Find(Func<String, Boolean> predicate)
        {
            var res = new List<IAnimationCurve>();
            lock (curveThreadLock)
            {
                foreach (var curve in pathedCurves)
                {
                    // The predicate runs while the lock is held, so it must not block on another
                    // thread that needs this collection.
                    if (predicate(curve.Key))
                    {
                        res.Add(curve.Value);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Runs without the lock. Each curve deserializes itself first, then the timestamp links
        /// are restored.
        /// </summary>
        public override void Deserialize()
        {
            base.Deserialize();
            foreach (var curve in pathedCurves.Values)
            {
                curve.Deserialize();
            }

            // The first timestamp curve found is reused for every later curve that needs one.
            IAnimationCurve timestampCurve = null;
            foreach (var curve in pathedCurves.Values)
            {
                if (!curve.IsTimestampCurveAssigned)
                    continue;
                if (timestampCurve != null)
                    curve.SetTimestampCurve(timestampCurve);
                else
                {
                    // The loop does not stop at the first match, so the last curve whose path ends
                    // in ".TimeStamp" is the one kept.
                    foreach (var timestampCandidateCurve in pathedCurves.Values)
                    {
                        if (timestampCandidateCurve == curve)
                            continue;
                        if (string.IsNullOrEmpty(timestampCandidateCurve.path))
                            continue;
                        
                        if (!timestampCandidateCurve.path.EndsWith(".TimeStamp"))
                            continue;

                        curve.SetTimestampCurve(timestampCandidateCurve);
                        timestampCurve = timestampCandidateCurve;
                    }
                }
            }
        }

        /// <summary>
        /// Does not mark the range as stale, so range and rate keep their last values until
        /// RequestTimeRangeUpdate is called.
        /// </summary>
        public override void Clear()
        {
            lock (curveThreadLock)
            {
                pathedCurves.Clear();
            }
        }

        public void ShrinkToKeyCount()
        {
            lock (curveThreadLock)
            {
                foreach (var curve in pathedCurves.Values)
                {
                    curve.ShrinkToCount();
                }
            }
        }

        /// <summary>
        /// Trims in place but does not mark the range as stale.
        /// </summary>
        public void TrimEnd(TimeLong endTime)
        {
            lock (curveThreadLock)
            {
                foreach (var curve in pathedCurves.Values)
                {
                    curve.TrimEnd(endTime);
                }
            }
        }

        TimeLong GetStartTime()
        {
            // Range and rate are always recomputed together, so either getter refreshes both.
            if (curvesNeedEvaluation)
                
            {
                EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }
            return curvesRawRange.start;
        }

        TimeLong GetEndTime()
        {
            if (curvesNeedEvaluation)
            {
                EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }
            return curvesRawRange.end;
        }

        TimeFrameRate GetRate()
        {
            if (curvesNeedEvaluation)
            {
                EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }
            return curvesRawRate;
        }

        void EvaluateCurveTimeRange()
        {
            // mark as evaluated. If evaluation throws an exception, we don't want to evaluate it again.
            curvesNeedEvaluation = false;

            // reset to default
            curvesRawRange.start = TimeLong.zero;
            curvesRawRange.end = TimeLong.zero;

            // no curves mean no start and end time.
            if (pathedCurves.Count == 0)
                return;

            // Empty curves and ".TimeStamp" curves are skipped. If every curve is skipped, the
            // range stays at zero to zero.
            bool first = true;
            lock (curveThreadLock)
            {
                foreach (var curve in pathedCurves)
                {
                    if (curve.Value.keyCount == 0)
                    {
                        continue;
                    }

                    if (curve.Value.path.EndsWith(".TimeStamp"))
                        continue;

                    if (first)
                    {
                        first = false;

                        // first curve to first/last time is what we initialize them.
                        curvesRawRange.start = curve.Value.startTime;
                        curvesRawRange.end = curve.Value.endTime;
                    }
                    else
                    {
                        // sequent curves to the first can set the start/end times when
                        // their times are beyond our initial range I.E
                        // For 30fps, Having initial first = 1 frame, end = 4000 frames
                        // on the curve evaluation start = Min(1, first)       remains 1 frame
                        // on the curve evaluation end   = Max(4000,  last)    remains 4000 frames
                        // times are variables, but these times are only showing an example
                        curvesRawRange.start = TimeLong.Min(curvesRawRange.start, curve.Value.startTime);
                        curvesRawRange.end = TimeLong.Max(curvesRawRange.end, curve.Value.endTime);
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates the applicable FPS of a curve by taking the keyCount and duration of the curve
        /// </summary>
        /// <returns>the final FPS rate of the curve</returns>
        TimeFrameRate EvaluateCurveFPS()
        {
            // With no curves, the rate is set to invalid.
            if (pathedCurves.Count == 0)
            {
                curvesRawRate = TimeFrameRate.invalid;
                return rate;
            }

            var fps = -1.0;

            IAnimationCurve[] curves;

            lock (curveThreadLock)
            {
                curves = new IAnimationCurve[pathedCurves.Values.Count];
                pathedCurves.Values.CopyTo(curves, 0);
            }

            // we can derive FPS by checking the amount of frames
            // and in what duration those frames take
            foreach (var curve in curves)
            {
                if (curve.keyCount < 2)
                {
                    continue;
                }

                TimeLong curStartTime = curve.GetKeyTime(0);
                TimeLong duration = TimeLong.zero;

                // Counts the key times within 5 seconds of the first key. Only that prefix is used
                // to estimate the rate.
                int count = 1; // ignore start time.
                for (int i = 1; i < curve.keyCount; i++)
                {
                    TimeLong curTime = curve.GetKeyTime(i);
                    duration = curTime - curStartTime;
                    if (duration > 5.0)
                    {
                        // if duration is bigger than 5 seconds don't evaluate fps.
                        break;
                    }
                    count += 1;
                }

                // The second pass repeats the same cutoff, so it fills exactly count entries.
                Span<Double> times = new Double[count];

                // copy key times to our span.
                times[0] = curStartTime.GetSecondsDouble();
                count = 1;
                for (int i = 1; i < curve.keyCount; i++)
                {
                    TimeLong curTime = curve.GetKeyTime(i);
                    duration = curTime - curStartTime;
                    if (duration > 5.0)
                    {
                        // if duration is bigger than 5 seconds don't evaluate fps.
                        break;
                    }

                    times[count] = curTime.GetSecondsDouble();
                    count += 1;
                }

                var curveFps = FCurveUtils.CalculateSamplingRate(times);
                // Keeps a running pairwise average, so later curves weigh more. For example,
                // curves at 30, 30 and 60 fps give 30, then 30, then 45.
                fps = (fps < 0) ? curveFps : (0.5 * (fps + curveFps));
            }

            // If no curve has 2 or more keys, the previous rate is kept.
            if (fps > 0)
            {
                curvesRawRate = new TimeFrameRate(fps);
            }

            return curvesRawRate;
        }
    }
}
