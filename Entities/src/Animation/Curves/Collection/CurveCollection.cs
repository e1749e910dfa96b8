/*
 * Keeps legacy animation curves in path-keyed dictionaries, each collection guarded by its own
 * lock object. CurveCollection is the serialized abstract surface whose Union keys select the
 * time, spatial or rotational subtype; TypedCurveCollection implements lookup, insert, removal and
 * search over pathedCurves, taking curveThreadLock around these accesses. TimeCurveCollection adds
 * a cached overall time range and frame rate: AddCurves or an explicit RequestTimeRangeUpdate
 * marks the cache dirty, and the next read of range or rate recomputes both from the keys.
 * Deserialize forwards to each stored curve's own Deserialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves.RotationalCurves;
using Entities.Animation.Keys;
using Entities.Helper;
using EntityMathematics;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves.Collection
{
    [MessagePackObject]
    [Union(0, typeof(TimeCurveCollection))]
    [Union(1, typeof(SpatialCurveCollection))]
    [Union(2, typeof(RotationalCurveCollection))]
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class CurveCollection
    {
        [IgnoreMember] public abstract int count { get; }
        [IgnoreMember] public abstract IEnumerable<string> paths { get; }
        
        public abstract bool DoesCurveExist(string path);
        public abstract void RemoveCurveIfExists(string path);
        public abstract Curve GetBaseCurve(string path);
        
        public abstract void Clear();

        public virtual void Deserialize() { /* purposefully does nothing on base */}
    }

    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public class RotationalCurveCollection : TypedCurveCollection<Quaternion, RotationalCurve> { }

    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public class SpatialCurveCollection : TypedCurveCollection<Vector3, SpatialCurve> { }
    
    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public class TimeCurveCollection : TypedCurveCollection<Time, TimeCurve>, ICurveCollectionRangeInfo
    {
        /// <summary>
        /// True until the first range or rate read and again after RequestTimeRangeUpdate; cleared
        /// whenever the cache is recomputed.
        /// </summary>
        [IgnoreMember] private bool curvesNeedEvaluation { get; set; } = true;
        
        [IgnoreMember] private TimeRangeLong curvesRawRange { get; set; } = new TimeRangeLong();
        /// <summary>
        /// Stays invalid until some curve has a run of keys spanning more than one second; see
        /// EvaluateCurveFPS.
        /// </summary>
        [IgnoreMember] private TimeFrameRate curvesRawRate { get; set; } = TimeFrameRate.invalid;
        
        /// <summary>
        /// Each read builds a new TimeRangeLong, so callers cannot alter the cached range through
        /// it.
        /// </summary>
        [IgnoreMember] public TimeRangeLong range => new TimeRangeLong(GetStartTime(), GetEndTime());
        [IgnoreMember] public TimeFrameRate rate => GetRate();

        /// <summary>
        /// Only marks the cache dirty; the work happens on the next range or rate read. AddCurve,
        /// RemoveCurveIfExists, Clear and edits to the curves themselves do not set the flag, so
        /// callers request the update after those.
        /// </summary>
        public void RequestTimeRangeUpdate()
        {
            curvesNeedEvaluation = true;
        }
        
        /// <summary>
        /// Moves every curve of the source into this collection by reference, trimming each to
        /// desireDuration first unless that is zero. The source is locked before this one, and a
        /// path already present here makes Dictionary.Add throw partway through the loop.
        /// </summary>
        public void AddCurves(TimeCurveCollection curves, TimeLong desireDuration)
        {
            lock(curves.curveThreadLock)
            {
                lock (curveThreadLock)
                {
                    foreach (var curve in curves.pathedCurves.Values)
                    {
                        if (!desireDuration.IsZero() )
                        {
                            curve.TrimRight(desireDuration);
                        }
                        
                        this.pathedCurves.Add(curve.path, curve);
                    }
                }
            }
            RequestTimeRangeUpdate();
        }

        /// <summary>
        /// The three getters share one dirty flag, so the first read after a change recomputes
        /// range and rate together and later reads use the cache; range calls GetStartTime then
        /// GetEndTime, and the second finds the flag already cleared.
        /// </summary>
        private TimeLong GetStartTime()
        {
            if (curvesNeedEvaluation)
            {
                EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }

            return curvesRawRange.start;
        }

        private TimeLong GetEndTime()
        {
            if (curvesNeedEvaluation)
            {
                EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }

            return curvesRawRange.end;
        }

        private TimeFrameRate GetRate()
        {
            if (curvesNeedEvaluation)
            {
                EvaluateCurveTimeRange();
                EvaluateCurveFPS();
                curvesNeedEvaluation = false;
            }

            return curvesRawRate;
        }
        
        /// <summary>
        /// Resets the range to zero, then merges the start and end of every curve that has keys; a
        /// collection whose curves all lack keys ends with a zero-to-zero range. Example: curves
        /// spanning 0–2 s and 1–5 s give 0–5 s.
        /// </summary>
        public void EvaluateCurveTimeRange()
        {
            curvesNeedEvaluation = false;
            curvesRawRange.SetStart(Time.zero);
            curvesRawRange.SetEnd(Time.zero);
            if (pathedCurves.Count == 0) return;

            TimeRangeLong updatedTimeRange = null;

            lock (curveThreadLock)
            {
                foreach (var curvePair in pathedCurves)
                {
                    if (curvePair.Value.keyCount == 0)
                    {
                        continue;
                    }

                    if (updatedTimeRange == null)
                    {
                        updatedTimeRange = new TimeRangeLong(curvePair.Value.startTime.GetSeconds(), curvePair.Value.endTime.GetSeconds());
                    }
                    else
                    {
                        updatedTimeRange.Merge(curvePair.Value.startTime.GetSeconds(), curvePair.Value.endTime.GetSeconds());
                    }
                }
            }

            if (updatedTimeRange != null) curvesRawRange = updatedTimeRange;
        }

        /// <summary>
        /// Estimates the frame rate from key spacing: per curve it counts keys until the gap from
        /// the window start exceeds one second, takes frames divided by that gap, restarts the
        /// window at that key, and stops after more than five seconds of windows. The highest
        /// estimate over all curves wins. Example: keys every 1/30 s first pass the one-second mark
        /// at index 31, time 31/30 ≈ 1.033 s, giving 31 / 1.033 ≈ 30 fps.
        /// </summary>
        TimeFrameRate EvaluateCurveFPS()
        {
            if (pathedCurves.Count == 0)
            {
                curvesRawRate = TimeFrameRate.invalid;
                // Both callers run EvaluateCurveTimeRange first, which clears the dirty flag, so
                // the rate property here just returns the invalid value.
                return rate;
            }
            
            float curvesRawFPS = -1;
            TimeCurve[] curves;
            
            lock (curveThreadLock)
            {
                // The curves are copied out under the lock so the scan below runs without holding
                // it.
                curves = new TimeCurve[pathedCurves.Values.Count];
                pathedCurves.Values.CopyTo(curves, 0);
            }
            foreach (TimeCurve curve in curves)
            {
                if (curve.keyCount == 0)
                {
                    continue;
                }

                int frames = 0;
                Time pointerTime = curve.GetKeyAt(0).time;
                Time ticker = Time.zero;
                
                for (int i = 1; i < curve.keyCount; i++)
                {
                    if (ticker > 5f)
                    {
                        break;
                    }
                    
                    frames++;

                    Time evaluatorTime = curve.GetKeyAt(i).time;
                    var deltaTime = evaluatorTime.GetSeconds() - pointerTime.GetSeconds();
                    if (deltaTime > 1.000f)
                    {
                        float evaluatedFPS = frames / deltaTime;
                        
                        curvesRawFPS = (curvesRawFPS < 0.000f) ? evaluatedFPS : Math.Max(curvesRawFPS, evaluatedFPS);
                        
                        pointerTime = evaluatorTime;
                        frames = 0;
                        
                        ticker += deltaTime;
                    }
                }
            }

            // If no curve had a window longer than one second, the previous rate is kept, which is
            // invalid until one is found.
            if (curvesRawFPS > 0f)
            {
                curvesRawRate = new TimeFrameRate((double)curvesRawFPS);
            }
            
            return curvesRawRate;
        }
    }
    
    [MessagePackObject]
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class TypedCurveCollection<TimeType, CurveType> : CurveCollection 
        where CurveType : CurveWithTimeDimension<TimeType>
    {
        /// <summary>
        /// Public, and taken from another instance by TimeCurveCollection.AddCurves; Monitor locks
        /// are re-entrant, which lets AddCurve call DoesCurveExist and GetBaseCurve call GetCurve
        /// while already holding it.
        /// </summary>
        [IgnoreMember] public readonly object curveThreadLock = new object();
        
        // control only through accessors, do not alter the properties directly!
        [Key("curves")] protected Dictionary<string, CurveType> pathedCurves { get; set; } = new Dictionary<string, CurveType>();

        [IgnoreMember] public override int count => pathedCurves.Count;
        [IgnoreMember] public override IEnumerable<string> paths => pathedCurves.Keys;
        
        public override Curve GetBaseCurve(string path)
        {
            lock (curveThreadLock)
            {
                return GetCurve(path);
            }
        }
        
        public override bool DoesCurveExist(string path)
        {
            lock (curveThreadLock)
            {
                return pathedCurves.ContainsKey(path);
            }
        }

        public override void RemoveCurveIfExists(string path)
        {
            lock (curveThreadLock)
            {
                pathedCurves.Remove(path);
            }
        }
        
        public CurveType GetCurve(string path)
        {
            lock (curveThreadLock)
            {
                if (pathedCurves.TryGetValue(path, out CurveType curve))
                {
                    return curve;
                }

                return null;
            }
        }

        /// <summary>
        /// Throws if the path is already taken; otherwise returns the path the curve was stored
        /// under.
        /// </summary>
        public string AddCurve(string path, CurveType curve)
        {
            lock (curveThreadLock)
            {
                if (DoesCurveExist(path))
                {
                    throw new Exception($"Curve for path '{path}' already exists");
                }

                pathedCurves.Add(path, curve);

                return path;
            }
        }

        /// <summary>
        /// Returns a snapshot list, so later adds or removals do not change it, while the curve
        /// objects themselves are shared.
        /// </summary>
        public List<CurveType> GetAllCurves()
        {
            var curves = new List<CurveType>();
            lock (curveThreadLock)
            {
                curves.AddRange(pathedCurves.Values);
            }
            
            return curves;
        }

        /// <summary>
        /// The predicate sees only the path and runs while the lock is held.
        /// </summary>
        public List<CurveType> Find(Func<string, bool> predicate)
        {
            var foundCurves = new List<CurveType>();
            
            lock(curveThreadLock)
            {
                foreach (var kvp in pathedCurves)
                {
                    if (predicate.Invoke(kvp.Key))
                    {
                        foundCurves.Add(kvp.Value);
                    }
                }
            }
            
            return foundCurves;
        }

        public override void Deserialize()
        {
            base.Deserialize();
            
            foreach (var curve in pathedCurves.Values)
            {
                curve.Deserialize();
            }
        }

        public override void Clear()
        {
            lock (curveThreadLock)
            {
                this.pathedCurves.Clear();
            }
        }
    }
}
