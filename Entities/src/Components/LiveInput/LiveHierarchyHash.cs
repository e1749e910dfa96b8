/*
 * Holds a position sum, a rotation sum and a joint array, serialized with property names as keys.
 */
using EntityTypes;
using MessagePack;


namespace Entities.Components.LiveInput
{
    [MessagePackObject(true)]

    public class LiveHierarchyHash
    {
        public float positionSum { get; set; }
        public float rotationSum { get; set; }
        public uint[] joints { get; set; }
    }
}
