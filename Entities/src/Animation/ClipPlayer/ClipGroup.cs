/*
 * Groups several animation clips so that they play, report time ranges and take play-range changes
 * as one unit. The serialized clipReferenceList and the non-serialized clipCache run in parallel,
 * and most methods read only clipCache. The public constructor fills both lists. After loading,
 * Deserialize must run to rebuild clipCache before playback or any range query. Each clip gets a
 * back-reference to this group. Range queries take the earliest start and the latest end across
 * clips and return zero when the group is empty.
 */
using System;
using System.Collections.Generic;
using Entities.Connection;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;
using Entities.Synchronization;
using MessagePack;

namespace Entities.Animation.ClipPlayer
{
    [MessagePackObject]
    public class ClipGroup : SceneElement, IClipPlayer, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// Sync key that ties SetPlayRange to its Syncable attribute.
        /// </summary>
        public const string PLAY_RANGE = "rangeChange";
        [Key("clips")] public List<ClipReference> clipReferenceList { get; set; } = new List<ClipReference>();
        /// <summary>
        /// Not serialized, so it is empty after the serialization constructor until Deserialize
        /// fills it from clipReferenceList.
        /// </summary>
        [IgnoreMember] private List<AnimationClip> clipCache = new List<AnimationClip>();

        public event EventHandler<string> onClipPlayerRenamed; 
        
        [IgnoreMember]
        public ClipType clipType { get; }

        /// <summary>
        /// Start and end come from the combined play ranges, not from layer times.
        /// </summary>
        public TimeLong GetStartTime() => GetPlayRangeStartTime();

        public TimeLong GetEndTime() => GetPlayRangeEndTime();

        /// <summary>
        /// clipType is get-only and excluded from serialization, so this constructor must set it as
        /// well.
        /// </summary>
        [SerializationConstructor]
        ClipGroup()
        {
            clipType = ClipType.CLIP_GROUP;
        }

        public ClipGroup(string name, ICollection<AnimationClip> clips)
        {
            clipType = ClipType.CLIP_GROUP;
            
            this.name = name;
            
            foreach (var clip in clips)
            {
                clipReferenceList.Add(new ClipReference(clip));
                clipCache.Add(clip);
                // Each clip points back to this group; adding a clip to another group later
                // replaces that pointer.
                clip.clipGroupReference = new ClipGroupReference(this);
            }
        }

        public void PlaybackAnimationPass(TimeLong time)
        {
            // The loop count comes from clipReferenceList but the index goes into clipCache, so
            // both lists must be the same length. After loading, call Deserialize first.
            for (var i = 0; i < clipReferenceList.Count; i++)
            {
                clipCache[i].PlaybackAnimationPass(time);
            }
        }

        public List<AnimationClip> GetClips() => clipCache;

        /// <summary>
        /// Returns the first clip whose main target is valid. If no clip is valid it falls back to
        /// the first clip, and it returns null only for an empty group.
        /// </summary>
        public AnimationClip GetFirstValidClip()
        {
            if (!HasClips())
                return null;

            foreach (var animationClip in clipCache)
            {
                if (animationClip.mainTarget.IsValid)
                    return animationClip;
            }

            return clipCache[0];
        }

        public bool HasClips()
        {
            return GetClips().Count > 0;
        }

        public bool IsEntityWithGuidInClip(System.Guid entityGuid)
        {
            foreach (var animationClip in GetClips())
            {
                if (animationClip.IsEntityWithGuidInClip(entityGuid))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Same search as above; outputClip is the first matching clip in list order, or null when
        /// there is no match.
        /// </summary>
        public bool IsEntityWithGuidInClip(System.Guid entityGuid, out AnimationClip outputClip)
        {
            foreach (var animationClip in GetClips())
            {
                if (animationClip.IsEntityWithGuidInClip(entityGuid))
                {
                    outputClip = animationClip;
                    return true;
                }
            }

            outputClip = null;
            return false;
        }
        
        public AnimationClip GetClipAt(int index) => clipCache[index];

        public TimeLong GetLayersMinTime()
        {
            TimeLong? minTime = null;
            for (int c = 0; c < clipCache.Count; c++)
            {
                var layerData = clipCache[c].GetLayersMinTime();
                // A lifted comparison with null is false, so the == null test seeds minTime with
                // the first clip's value. An empty group yields zero.
                if (minTime > layerData || minTime == null)
                    minTime = layerData;
            }

            return minTime ?? TimeLong.zero;
        }

        public TimeLong GetLayersMaxTime()
        {
            TimeLong? maxTime = null;
            for (int c = 0; c < clipCache.Count; c++)
            {
                var layerData = clipCache[c].GetLayersMaxTime();
                if (maxTime < layerData || maxTime == null)
                    maxTime = layerData;
            }

            return maxTime ?? TimeLong.zero;
        }

        /// <summary>
        /// Spans the earliest play-range start to the latest end: clips playing 1–3 s and 2–5 s
        /// give 4. With no clips the nullable difference stays null and the result is 0.
        /// </summary>
        public float GetDuration()
        {
            TimeLong? min = null;
            TimeLong? max = null;
            for (int c = 0; c < clipCache.Count; c++)
            {
                TimeLong start = clipCache[c].GetPlayRangeStartTime();
                TimeLong end = clipCache[c].GetPlayRangeEndTime();
                if (min > start || min == null)
                    min = start;
                if (max < end || max == null)
                    max = end;
            }

            var duration = (max - min)?.GetSeconds();
            return Math.Abs(duration ?? 0.0f);
        }

        /// <summary>
        /// Measures the span from the extreme layer times instead of from the play ranges.
        /// </summary>
        public float GetLayersDuration()
        {
            return Math.Abs(GetLayersMinTime().GetSeconds() - GetLayersMaxTime().GetSeconds());
        }

        public void OnClipEnter()
        {
            foreach (AnimationClip animationClip in clipCache)
            {
                animationClip.OnClipEnter();
            }
        }

        public TimeLong GetPlayRangeStartTime()
        {
            TimeLong? minTime = null;
            for (int c = 0; c < clipCache.Count; c++)
            {
                TimeLong time = clipCache[c].GetPlayRange().start;
                if (minTime > time || minTime == null)
                    minTime = time;
            }

            return minTime ?? TimeLong.zero;
        }

        public TimeLong GetPlayRangeEndTime()
        {
            TimeLong? maxTime = null;
            for (int c = 0; c < clipCache.Count; c++)
            {
                TimeLong time = clipCache[c].GetPlayRange().end;
                if (maxTime < time || maxTime == null)
                    maxTime = time;
            }

            return maxTime ?? TimeLong.zero;
        }

        public TimeRangeLong GetPlayRange()
        {
            return new TimeRangeLong(GetPlayRangeStartTime(), GetPlayRangeEndTime());
        }

        /// <summary>
        /// Gives every cached clip the same range, replacing each clip's own range; an empty cache
        /// makes this a no-op.
        /// </summary>
        [Syncable(PLAY_RANGE)]
        public void SetPlayRange(TimeRangeLong range)
        {
            for (int c = 0; c < clipCache.Count; c++)
            {
                clipCache[c].playRange = range;
            }
        }

        /// <summary>
        /// Clears and rebuilds the cache in reference order. Each reference is resolved against the
        /// world before its clip is read, and the back-reference is restored. Calling it again
        /// rebuilds from scratch.
        /// </summary>
        public void Deserialize(Persistence.World world)
        {
            clipCache.Clear();

            foreach (var reference in clipReferenceList)
            {
                reference.Deserialize(world);
                reference.clip.clipGroupReference = new ClipGroupReference(this);
                clipCache.Add(reference.clip);
            }
        }

        public void Rename(string newName)
        {
            name = newName;
            // Raised after the name is assigned, so handlers see the new name.
            onClipPlayerRenamed?.Invoke(this, newName);
        }

        [IgnoreMember]
        public string PathSegment => guid.ToString();

        /// <summary>
        /// The path is the segment "ClipGroup" followed by this group's guid string.
        /// </summary>
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(new string[]{"ClipGroup", PathSegment});
    }
}
