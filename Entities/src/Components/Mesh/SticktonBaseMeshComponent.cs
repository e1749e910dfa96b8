/*
 * Selects the four- or three-spine Stickton assets from EntityFactory according to the serialized
 * spineSetup. The base class picks both the mesh and the world. The body variant keeps both
 * choices, while the head and head-face variants replace only the mesh and keep the world chosen
 * by the base.
 */
using MessagePack;
using Entities.Persistence.IWorld;
using Entities.Pipeline;

namespace Entities.Components.Mesh
{
    [MessagePackObject(false)]
    public class SticktonBaseMeshComponent : ReferenceMeshComponent
    {
        /// <summary>
        /// Any value other than SPINE4, COUNT included, selects the three-spine assets in the
        /// conditionals below.
        /// </summary>
        public enum ESpineSetup
        {
            SPINE4,
            SPINE3,
            COUNT
        }

        /// <summary>
        /// Serialized under the key spineSetup; a new component starts as SPINE4.
        /// </summary>
        [Key("spineSetup")]
        public ESpineSetup spineSetup { get; set; } = ESpineSetup.SPINE4;

        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return spineSetup == ESpineSetup.SPINE4 ? EntityFactory.GetSticktonBody4MeshComponent() : EntityFactory.GetSticktonBody3MeshComponent();
        }

        protected override IWorldOfEntities GetOriginalMeshWorld()
        {
            return spineSetup == ESpineSetup.SPINE4
                ? EntityFactory.GetCachedStickton4World()
                : EntityFactory.GetCachedStickton3World();
        }
    }

    [MessagePackObject(false)]
    public class SticktonBodyMeshComponent : SticktonBaseMeshComponent
    {
        /// <summary>
        /// Uses the base class's mesh and world selection unchanged.
        /// </summary>
        [IgnoreMember]
        public override string FriendlyName => "Stickton Body Mesh";
    }

    [MessagePackObject(false)]
    public class SticktonHeadMeshComponent : SticktonBaseMeshComponent
    {
        [IgnoreMember] public override string FriendlyName => "Stickton Head Mesh";

        /// <summary>
        /// Only the mesh differs from the base; the world still comes from the base class's spine
        /// choice.
        /// </summary>
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return spineSetup == ESpineSetup.SPINE4 ? EntityFactory.GetSticktonHead4MeshComponent() : EntityFactory.GetSticktonHead3MeshComponent();
        }
    }

    [MessagePackObject(false)]
    public class SticktonHeadFaceMeshComponent : SticktonBaseMeshComponent
    {
        [IgnoreMember] public override string FriendlyName => "Stickton Head Mesh";

        /// <summary>
        /// Like the head variant, only the mesh changes, here to the head-face assets for the
        /// chosen spine setup.
        /// </summary>
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return spineSetup == ESpineSetup.SPINE4 ? EntityFactory.GetSticktonHeadFace4MeshComponent() : EntityFactory.GetSticktonHeadFace3MeshComponent();
        }
    }

}
