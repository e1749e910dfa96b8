/*
 * Root detail exposing a clip, keeping the world so nested references can be resolved; its
 * property paths start with the literal "TakeProperty" and the clip's guid.
 */
using Entities.Animation;
using Entities.Connection;
using Entities.Persistence;

namespace Entities.ExposedDetails.RootContainers 
{
    public class ExposedClip : BaseExposedRootDetail 
    {
        public BaseClip take { get; private set; }

        public override object instance => take;

        public ExposedClip(World world, BaseClip take) 
        {
            this.world = world;
            this.take = take;
        }
        
        internal override string GetUniquePropertyTargetPathPrefix() 
        {
            return SerializedPropertyChange.BuildPath( new[] { "TakeProperty", take.guid.ToString() });
        }
    }
}
