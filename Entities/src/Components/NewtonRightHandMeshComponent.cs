/*
 * Reference mesh component for the Newton right hand; it takes its original mesh from
 * EntityFactory and keeps the inherited original-world lookup.
 */
using EntityTypes.ExposedDetails.Attributes;
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components
{
    public class NewtonRightHandMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Right Hand Mesh";
        
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonRightHandMeshComponent();
        }
    }
}
