/*
 * MessagePack-serialized metadata for a take, holding one Entity under the key referenceHierarchy,
 * set by the constructor or the setter.
 */
using MessagePack;

namespace Entities.Animation
{
    [MessagePackObject]
    public class TakeMetaData
    {
        [Key("referenceHierarchy")]
        public Entity referenceHierarchy { get; set; }

        public TakeMetaData(Entity referenceHierarchy)
        {
            this.referenceHierarchy = referenceHierarchy;
        }
    }
}
