/*
 * Reference mesh component for the full Newton mesh; it takes its original mesh from EntityFactory
 * and keeps the inherited original-world lookup.
 */
using MessagePack;
using Entities.Components.Mesh;
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components
{
    public class NewtonMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Mesh";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonMeshComponent();
        }
    }
}
