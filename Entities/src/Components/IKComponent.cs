/*
 * Holds a target component that is left out of serialization, and reports its friendly name as
 * "IK".
 */
using MessagePack;

namespace Entities.Components
{
    public class IkComponent : EntityComponent
    {
        [IgnoreMember]
        public EntityComponent target { get; set; }

        [IgnoreMember] public override string FriendlyName => "IK";
    }
}
