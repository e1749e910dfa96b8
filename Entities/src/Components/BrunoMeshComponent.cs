/*
 * A reference mesh component whose original mesh is the one returned by
 * EntityFactory.GetBrunoMeshComponent, listed under the name "Bruno Mesh".
 */
using Entities.Pipeline;
using MessagePack;

namespace Entities.Components
{
    public class BrunoMeshComponent : ReferenceMeshComponent
    {
        [IgnoreMember] public override string FriendlyName => "Bruno Mesh";
        protected override MeshComponent GetOriginalMeshDelegate()
        {
            return EntityFactory.GetBrunoMeshComponent();
        }
    }
}
