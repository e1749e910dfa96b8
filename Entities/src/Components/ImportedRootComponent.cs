/*
 * A component that MessagePack can serialize, with no data of its own beyond its friendly name.
 */
using MessagePack;

namespace Entities.Components
{
    [MessagePackObject(false)]
    public class ImportedRootComponent : EntityComponent
    {
        [IgnoreMember] public override string FriendlyName => "Imported Root Component";
    }
}
