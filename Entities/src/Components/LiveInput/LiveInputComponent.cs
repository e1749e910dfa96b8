/*
 * An entity component that only supplies a display name, with no live action or state.
 */
using Entities.Components.Animation;
using MessagePack;

namespace Entities.Components.LiveInput
{
    public class LiveInputComponent : EntityComponent
    {
        [IgnoreMember] public override string FriendlyName => "LiveInput";
    }
}
