/*
 * Marks an entity as a ghost. UserProductID is not serialized, so deserialized copies start with
 * it null.
 */
using MessagePack;

namespace Entities.Components
{
    [MessagePackObject]
    public class GhostComponent : EntityComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Ghost";

        [IgnoreMember]
        public string UserProductID { get; set; }

    }
}
