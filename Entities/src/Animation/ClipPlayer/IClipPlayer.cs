/*
 * Brings together a player's name and guid, the clips it holds, several time ranges (its own start
 * and end, a settable play range, and the span across its layers), and playback at a given time.
 * ClipType.GROUP_ASSET equals CLIP_GROUP, so a group matches either name.
 */
using System;
using System.Collections.Generic;
using Entities.Helper;
using Entities.Persistence;
using EntityTypes;

namespace Entities.Animation.ClipPlayer
{
    /// <summary>
    /// Something the timeline plays: a single animation clip, or a group of clips played together.
    /// </summary>
    public interface IClipPlayer : ISceneElement
    {
        string name { get; set; }
        Guid guid { get; set; }
        ClipType clipType { get; }
        event EventHandler<string> onClipPlayerRenamed;
        void Rename(string newName);

        List<AnimationClip> GetClips();
        AnimationClip GetFirstValidClip();
        bool HasClips();
        /// <summary>
        /// This overload also hands back, through clip, the clip that holds the entity.
        /// </summary>
        bool IsEntityWithGuidInClip(Guid entityGuid);
        bool IsEntityWithGuidInClip(Guid entityGuid, out AnimationClip clip);

        TimeLong GetStartTime();
        TimeLong GetEndTime();
        /// <summary>
        /// Durations are returned as float, while start and end times are TimeLong.
        /// </summary>
        float GetDuration();
        TimeLong GetPlayRangeStartTime();
        TimeLong GetPlayRangeEndTime();
        TimeRangeLong GetPlayRange();
        void SetPlayRange(TimeRangeLong range);
        TimeLong GetLayersMinTime();
        TimeLong GetLayersMaxTime();
        float GetLayersDuration();

        void PlaybackAnimationPass(TimeLong time);
        void Deserialize(World world);
    }
}
