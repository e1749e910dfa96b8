/*
 * Reference mesh component for the Newton body, whose original mesh comes from EntityFactory's
 * headless Newton mesh and whose original world is the cached Newton world. After base
 * deserialization, any empty node GUID in the bind-pose snapshot triggers a rebuild. Each node of
 * the original snapshot is matched by name within this entity's root hierarchy and, when found,
 * set with its original matrix.
 */
using System;
using MessagePack;
using Entities.Persistence.IWorld;
using Entities.Pipeline;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Components
{
    public class NewtonHeadlessMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Newton Body";

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetNewtonHeadlessMeshComponent();
        }

        protected override IWorldOfEntities GetOriginalMeshWorld()
        {
            return EntityFactory.GetCachedNewtonWorld();
        }

        public override void OnDeserialize()
        {
            base.OnDeserialize();
            var isGuidEmpty = false;
            // A single empty GUID is enough to trigger the rebuild, so the scan stops at the first
            // one.
            for (var i = 0; i < BindPoseSnapshot.GetCount(); ++i)
            {
                if (BindPoseSnapshot.GetNodeGuid(i).Equals(Guid.Empty))
                {
                    isGuidEmpty = true;
                    break;
                }
            }
            
            if (isGuidEmpty)
            {
                var originalMesh = GetOriginalMeshDelegate();
                var originalWorld = GetOriginalMeshWorld();
                for (var i = 0; i < originalMesh.BindPoseSnapshot.GetCount(); ++i)
                {
                    var nodeName = originalWorld.GetEntityByID(originalMesh.BindPoseSnapshot.GetNodeGuidRaw(i)).name;
                    // Nodes whose name is not found under this root keep their current values.
                    if (entity.root.TryFindEntityInHierarchy(nodeName, out var foundEntity))
                    {
                        BindPoseSnapshot.SetNode(i, foundEntity, originalMesh.BindPoseSnapshot.GetMatrix(i));
                    }
                }
            }
        }
    }
}
