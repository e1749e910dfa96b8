using MessagePack;

namespace Entities.Components
{
    /// <summary>
    /// Reference mesh whose original comes from Pipeline.EntityFactory.GetSyvotixMeshComponent.
    /// </summary>
    public class SyvotixMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember] public override string FriendlyName => "Syvotix Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return Pipeline.EntityFactory.GetSyvotixMeshComponent();
        }
    }
}
