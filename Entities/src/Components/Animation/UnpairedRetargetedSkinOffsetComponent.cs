/*
 * Stores a single serialized position offset that can be changed only through the synchronized
 * "set-pos-offset" operation. TotalPath, built from the entity path and the component guid,
 * addresses that change.
 */
using Entities.Connection;
using Entities.Synchronization;
using EntityTypes.ExposedDetails;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Numerics;

namespace Entities.Components.Animation
{
    [MessagePackObject]
    public class UnpairedRetargetedSkinOffsetComponent : EntityComponent, ISynchronizedMemberPathSegment
    {
        public const string SET_POSITION_OFFSET = "set-pos-offset";
        [Syncable(SET_POSITION_OFFSET)]
        public void SetPositionOffset(Vector3 offset)
        {
            Offset = offset;
        }

        [MessagePack.IgnoreMemberAttribute]
        public override string FriendlyName => "Position Offset Component";

        /// <summary>
        /// The private setter makes SetPositionOffset the only way to change the offset.
        /// </summary>
        [Key("pos_offset")]
        public Vector3 Offset { get; private set; } = Vector3.Zero;

        [IgnoreMember]
        public string PathSegment => guid.ToString();
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);
    }
}
