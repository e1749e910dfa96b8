/*
 * Holds a LiveActorClip reference that is serialized only as its Guid under the TakeId key and
 * resolved back to a clip by Deserialize against a WorldBase. SetTake is the path that swaps
 * clips: it moves the guid-change handler from the old clip to the new one, syncs takeId and
 * raises onValueChange with the old and new clips. While a clip is attached, its guid changes are
 * copied into takeId, so a later save writes the current id.
 */
using System;
using Entities.Abstractions.Events;
using Entities.Abstractions.Helper;
using Entities.Persistence.IWorld;
using MessagePack;
using Serilog;

namespace Entities.Animation
{
    [MessagePackObject]
    public class LiveClipReference
    {
        [Key("TakeId")]
        public Guid takeId { get; private set; }

        [IgnoreMember]
        public LiveActorClip take { get; protected set; }
        [IgnoreMember] private readonly ILogger _logger;
        /// <summary>
        /// Raised by every SetTake call, including those from the value constructor and from
        /// Deserialize, with the previous clip first and the new clip second.
        /// </summary>
        public event EventHandler<EventArgsMultiple<LiveActorClip>> onValueChange;
        public LiveClipReference()
        {
            _logger = Logger.GetLogger<LiveClipReference>();
        }

        /// <summary>
        /// This constructor goes through SetTake, so the guid-change handler is attached and takeId
        /// matches the given clip.
        /// </summary>
        public LiveClipReference(LiveActorClip value) : this()
        {
            SetTake(value);
        }

        ~LiveClipReference()
        {
            if (take != null)
                take.onGuidChange -= Take_OnGuidUpdated;
        }

        public void SetTake(LiveActorClip take)
        {
            var oldtake = this.take;
            if (this.take != null)
                this.take.onGuidChange -= Take_OnGuidUpdated;

            this.take = take;

            if (this.take != null)
                this.take.onGuidChange += Take_OnGuidUpdated;

            takeId = take == null ? Guid.Empty : take.guid;
            onValueChange?.Invoke(this, new EventArgsMultiple<LiveActorClip>(oldtake, this.take));
        }

        /// <summary>
        /// Changes only the id; take and its handler stay as they are, so the two can disagree
        /// until Deserialize resolves the id again.
        /// </summary>
        internal void SetTakeID(Guid id)
        {
            takeId = id;
        }

        private void Take_OnGuidUpdated(object sender, Guid newGuid)
        {
            takeId = newGuid;
        }

        /// <summary>
        /// When the lookup fails, SetTake(null) resets takeId to Guid.Empty, so the saved id is put
        /// back afterwards and survives a later save or retry. An empty id clears take directly, so
        /// no onValueChange is raised and no handler is detached.
        /// </summary>
        public virtual void Deserialize(WorldBase world)
        {
            if (takeId != default(Guid))
            {
                var lastguid = takeId;
                var res = world.GetLiveClipByID(takeId);
                if (res == null)
                {
                    _logger.Warning($"LiveClipReference failed to find take with id : {lastguid}");
                    var _lastguid = lastguid;
                    SetTake(null);
                    takeId = _lastguid;
                }
                else SetTake(res);
            }
            else take = null;
        }
        
        public override string ToString()
        {
            return "LiveClipRef:" + (take?.name ?? "Not-set");
        }
    }
}
