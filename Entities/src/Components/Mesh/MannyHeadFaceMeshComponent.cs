/*
 * Points a reference mesh at the Manny head-face mesh and the cached Manny world from
 * EntityFactory; the display name is not serialized.
 */
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Mesh
{
    [MessagePackObject(false)]
    public class MannyHeadFaceMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Manny Head Face Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannyHeadFaceMeshComponent();
        }

        protected override IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannyWorld();
        }
    }
}
