/*
 * Holds a reference to an AnimationClip that is stored under the "TakeId" key and resolved from a
 * World when loaded. While a clip is attached, the reference follows that clip's guid changes.
 * SetTake raises onValueChange with the old and new clip, and Deserialize routes through SetTake,
 * so loading also notifies listeners. The finalizer detaches the guid handler from any clip still
 * held.
 */
using System;
using Entities.Abstractions.Events;
using Entities.Abstractions.Helper;
using Entities.Persistence;
using JetBrains.Annotations;
using MessagePack;
using Serilog;

namespace Entities.Animation
{
    [MessagePackObject]
    public class ClipReference
    {
        #region Members

        [IgnoreMember]
        private readonly ILogger _logger;

        [Key("TakeId")]
        public Guid clipId { get; private set; }

        [IgnoreMember]
        [PublicAPI]
        public AnimationClip clip { get; protected set; }

        #endregion

        #region Events

        [PublicAPI]
        public event EventHandler<EventArgsMultiple<AnimationClip>> onValueChange;

        #endregion

        #region Constructors

        public ClipReference()
        {
            _logger = Logger.GetLogger<ClipReference>();
        }

        public ClipReference(AnimationClip value) : this()
        {
            clip = value;
            // Throws InvalidOperationException when value is null.
            clipId = (clip?.guid).Value;
            clip.onGuidChange += Take_OnGuidUpdated;
        }

        /// <summary>
        /// Detaches from the clip's guid event when this reference is finalized, if a clip is still
        /// attached.
        /// </summary>
        ~ClipReference()
        {
            if (clip != null)
            {
                clip.onGuidChange -= Take_OnGuidUpdated;
            }
        }

        #endregion

        #region Methods

        [PublicAPI]
        public void SetTake(AnimationClip take)
        {
            var oldClip = clip;

            if (clip != null)
            {
                clip.onGuidChange -= Take_OnGuidUpdated;
            }

            clip = take;

            if (clip != null)
            {
                clip.onGuidChange += Take_OnGuidUpdated;
            }

            // A null take stores Guid.Empty, which Deserialize treats as an unset reference.
            clipId = take != null ? take.guid : Guid.Empty;

            onValueChange?.Invoke(this, new EventArgsMultiple<AnimationClip>(oldClip, clip));
        }

        /// <summary>
        /// Changes only the stored id; the current clip and onValueChange are untouched until
        /// Deserialize runs.
        /// </summary>
        internal void SetTakeID(Guid id)
        {
            clipId = id;
        }

        private void Take_OnGuidUpdated(object sender, Guid newGuid)
        {
            clipId = newGuid;
        }

        [PublicAPI]
        public void Deserialize(World world)
        {
            if (clipId != Guid.Empty)
            {
                AnimationClip foundClip = world.GetAnimationClipByID(clipId);

                if (foundClip == null)
                {
                    // When no top-level clip has this id, the lookup falls back to clips held
                    // inside clip groups.
                    foundClip = world.GetClipGroupInnerClipByID(clipId);
                }

                if (foundClip == null)
                {
                    _logger.Warning($"TakeReference failed to find take with id : {clipId}");
                    // SetTake(null) resets clipId to Guid.Empty, so the id is saved and restored;
                    // this way a missing clip still keeps its id, while listeners see the clip
                    // become null.
                    var id = clipId;
                    SetTake(null);
                    clipId = id;
                }
                else
                    SetTake(foundClip);
            }
            else
                clip = null;
        }

        public override string ToString()
        {
            return "TakeRef:" + (clip?.name ?? "Not-set");
        }

        #endregion
    }
}
