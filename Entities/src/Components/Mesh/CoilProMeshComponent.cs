/*
 * Mesh component whose original mesh comes from the entity factory's coil pro mesh component; it
 * overrides only its display name and that hook.
 */
using MessagePack;
using Entities.Pipeline;

namespace Entities.Components.Mesh
{
    public class CoilProMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember] public override string FriendlyName => "Coil Pro Mesh";
        
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetCoilProMeshComponent();
        }
    }
}
