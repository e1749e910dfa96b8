/*
 * Mesh component for the manny body. It overrides the base hooks so that both the original mesh
 * and the world it is taken from come from the entity factory, the world being its cached manny
 * world.
 */
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Mesh
{
    [MessagePackObject(false)]
    public class MannyBodyMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember] public override string FriendlyName => "Manny Body Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannyBodyMeshComponent();
        }

        protected override IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannyWorld();
        }
    }
}
