using System.Numerics;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// One indexed point of a live landmark list. It is a class, so the animation path that finds
    /// it by index writes into the list's own item.
    /// </summary>
    [MessagePackObject]
    public class MsgVector3
    {
        [Key("index")]
        public int index;

        [Key("value")]
        [ExposedProperty("Value", false, false)]
        [AnimationTarget("value", true, false, false)]
        public Vector3 value;
    }
}
