/*
 * Describes one bone by name, id and parent id, with a reference to its TransformComponent,
 * serialized using property names as keys.
 */
using System.Runtime.CompilerServices;
using Entities.Components.Reference;
using EntityMathematics;
using EntityTypes;
using MessagePack;

namespace Entities.Components.LiveInput
{
    [MessagePackObject(true)]
    public class SkeletalLiveBone
    {
        public string boneName { get; set; }

        public int id { get; set; }

        public int parentId { get; set; }

        public ComponentReference<TransformComponent> transform { get; set; }
    }
}
