/*
 * Points a reference mesh at the Manny head mesh and the cached Manny world from EntityFactory;
 * the display name is not serialized.
 */
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components.Mesh
{
    [MessagePackObject(false)]
    public class MannyHeadMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Manny Head Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetMannyHeadMeshComponent();
        }

        protected override IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedMannyWorld();
        }
    }
}
