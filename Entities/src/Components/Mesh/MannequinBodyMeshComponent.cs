/*
 * Mesh component for the mannequin body. It overrides the base hooks so that both the original
 * mesh and the world it is taken from come from the entity factory, the world being its cached
 * mannequin world.
 */
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Mesh
{
    [MessagePackObject(false)]
    public class MannequinBodyMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember] public override string FriendlyName => "Mannequin Body Mesh";
        
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannequinBodyMeshComponent();
        }

        protected override IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannequinWorld();
        }
    }
}
