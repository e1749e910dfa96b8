/*
 * Root detail exposing a ClipGroup, keeping the world so nested references can be resolved; its
 * property paths start with the literal "ClipGroupProperty" and the group's guid.
 */
using Entities.Animation.ClipPlayer;
using Entities.Connection;
using Entities.Persistence;

namespace Entities.ExposedDetails.RootContainers 
{
    public class ExposedClipGroup : BaseExposedRootDetail 
    {
        public ClipGroup clipGroup { get; private set; }

        public override object instance => clipGroup;

        public ExposedClipGroup(World world, ClipGroup clipGroup) 
        {
            this.world = world;
            this.clipGroup = clipGroup;
        }
        
        internal override string GetUniquePropertyTargetPathPrefix() 
        {
            return SerializedPropertyChange.BuildPath( new[] { "ClipGroupProperty", clipGroup.guid.ToString() });
        }
    }
}
