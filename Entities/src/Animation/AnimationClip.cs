/*
 * Makes an animation clip act as its own clip player. The clip list holds only the clip itself,
 * HasClips is always true and the first valid clip is this one. Play-range queries read and write
 * the clip's playRange, and layer time queries pass true to the base overloads. Renaming raises
 * onClipPlayerRenamed, and dependency resolution also loads the clip group reference.
 */
using System;
using System.Collections.Generic;
using Entities.Animation.Actions;
using Entities.Animation.ClipPlayer;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Synchronization;
using EntityTypes;
using MessagePack;
using JetBrains.Annotations;

namespace Entities.Animation
{
    [MessagePackObject(keyAsPropertyName:false)]
    [JetBrains.Annotations.UsedImplicitly(JetBrains.Annotations.ImplicitUseTargetFlags.WithMembers)]
    public abstract class AnimationClip : BaseClip, IClipPlayer
    {
        [IgnoreMember]
        public ClipGroupReference clipGroupReference { get; set; }

        public event EventHandler<string> onClipPlayerRenamed;

        [IgnoreMember]
        public ClipType clipType { get; }

        /// <summary>
        /// Filled once in the constructor with this clip; GetClips hands out this same list
        /// instance.
        /// </summary>
        [IgnoreMember]
        private List<AnimationClip> currentClips = new List<AnimationClip>();

        protected AnimationClip()
        {
            clipType = ClipType.ANIMATION_CLIP;
            currentClips.Add(this);
        }

        public List<AnimationClip> GetClips() => currentClips;

        public AnimationClip GetFirstValidClip() => this;

        public bool HasClips() => true;

        /// <summary>
        /// True only when the main target is valid, its entity resolves, and that entity's guid
        /// equals entityGuid.
        /// </summary>
        public bool IsEntityWithGuidInClip(Guid entityGuid)
        {
            return mainTarget.IsValid && TryGetMainTargetEntity(out var entity) && entity.guid == entityGuid;
        }

        public bool IsEntityWithGuidInClip(Guid entityGuid, out AnimationClip clip)
        {
            if (IsEntityWithGuidInClip(entityGuid))
            {
                clip = this;
                return true;
            }
            clip = null;
            return false;
        }

        public TimeLong GetPlayRangeStartTime() => GetPlayRange().start;
        public TimeLong GetPlayRangeEndTime() => GetPlayRange().end;

        public TimeRangeLong GetPlayRange()  => playRange;

        public void SetPlayRange(TimeRangeLong range) => playRange.Set(range);

        public TimeLong GetLayersMinTime() => GetLayersMinTime(true);

        public TimeLong GetLayersMaxTime() => GetLayersMaxTime(true);

        public float GetLayersDuration() => GetLayersDuration(true);

        /// <summary>
        /// Takes the concrete World and forwards it to the base Deserialize.
        /// </summary>
        public void Deserialize(World world)
        {
            base.Deserialize(world);
        }

        public override void ResolveDependencies(IWorldOfEntities world)
        {
            base.ResolveDependencies(world);
            // The world is cast to World, so when clipGroupReference is set, any other
            // IWorldOfEntities implementation throws InvalidCastException here.
            clipGroupReference?.Deserialize((World)world);
        }

        /// <summary>
        /// The name changes before the event fires, so listeners see the new value.
        /// </summary>
        public void Rename(string newName)
        {
            name = newName;
            onClipPlayerRenamed?.Invoke(this, newName);
        }
    }
}
