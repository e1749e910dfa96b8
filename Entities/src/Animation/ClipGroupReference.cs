/*
 * Holds a reference to a ClipPlayer.ClipGroup that is stored by guid. Only the guid is serialized;
 * the live group object is resolved from a World in Deserialize. While a group is attached through
 * the constructor or SetClipGroup, the reference listens for that group's guid changes and keeps
 * clipId in step. SetClipGroup also raises onValueChange with the old and new group.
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
    public class ClipGroupReference
    {
        #region Members

        [IgnoreMember]
        private readonly ILogger _logger;

        [Key("clipGroupId")]
        [PublicAPI]
        public Guid clipId { get; private set; }

        [IgnoreMember]
        [PublicAPI]
        public ClipPlayer.ClipGroup clipGroup { get; protected set; }

        #endregion

        #region Events

        [PublicAPI]
        public event EventHandler<EventArgsMultiple<ClipPlayer.ClipGroup>> onValueChange;

        #endregion

        #region Constructors

        public ClipGroupReference()
        {
            _logger = Logger.GetLogger<ClipGroupReference>();
        }

        public ClipGroupReference(ClipPlayer.ClipGroup value) : this()
        {
            clipGroup = value;
            // A null value makes the nullable guid empty, so .Value throws
            // InvalidOperationException before the subscription line runs.
            clipId = (clipGroup?.guid).Value;
            clipGroup.onGuidChange += ClipGroup_OnGuidUpdated;
        }

        #endregion

        #region Methods

        [PublicAPI]
        public void SetClipGroup(ClipPlayer.ClipGroup clipGroup)
        {
            var oldGroup = this.clipGroup;

            // The old group is detached first, so its later guid changes no longer overwrite
            // clipId.
            if (this.clipGroup != null)
            {
                this.clipGroup.onGuidChange -= ClipGroup_OnGuidUpdated;
            }

            this.clipGroup = clipGroup;

            if (clipGroup != null)
            {
                clipGroup.onGuidChange += ClipGroup_OnGuidUpdated;
            }

            // Clearing the group stores Guid.Empty, which Deserialize treats as "no group".
            clipId = clipGroup != null ? clipGroup.guid : Guid.Empty;

            onValueChange?.Invoke(this, new EventArgsMultiple<ClipPlayer.ClipGroup>(oldGroup, clipGroup));
        }

        /// <summary>
        /// Changes only the stored id; the current group, its subscription and onValueChange are
        /// untouched until Deserialize resolves the id.
        /// </summary>
        internal void SetClipGroupID(Guid id)
        {
            clipId = id;
        }

        private void ClipGroup_OnGuidUpdated(object sender, Guid newGuid)
        {
            clipId = newGuid;
        }

        [PublicAPI]
        public void Deserialize(World world)
        {
            // The group is assigned directly rather than through SetClipGroup, so no onValueChange
            // event fires and no guid-change handler is attached. On a failed lookup, clipId is
            // kept and the group stays null.
            clipGroup = null;
            if (clipId != Guid.Empty)
            {
                clipGroup = world.GetClipGroupByID(clipId);
                if (clipGroup == null)
                {
                    _logger.Warning($"ClipGroupReference failed to find clipGroup with id : {clipId}");
                    return;
                }
            }
        }

        public override string ToString()
        {
            return "ClipGroupReference:" + (clipGroup?.name ?? "Not-set");
        }

        #endregion
    }
}
