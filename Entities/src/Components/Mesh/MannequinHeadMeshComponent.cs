/*
 * Mesh component for the mannequin head. It overrides the base hooks so that both the original
 * mesh and the world it is taken from come from the entity factory, the world being its cached
 * mannequin world.
 */
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Mesh
{
    [MessagePackObject(false)]
    public class MannequinHeadMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember] public override string FriendlyName => "Mannequin Head Mesh";
        
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannequinHeadMeshComponent();
        }

        protected override IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannequinWorld();
        }
    }
}
