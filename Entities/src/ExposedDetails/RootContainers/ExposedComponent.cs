/*
 * Root detail exposing an EntityComponent, keeping the world so nested references can be resolved;
 * its property paths start with "EntityComponentProperty" and the component's guid.
 */
using Entities.Components;
using Entities.Connection;
using Entities.Persistence;

namespace Entities.ExposedDetails.RootContainers 
{
    public class ExposedComponent : BaseExposedRootDetail 
    {
        public EntityComponent component { get; private set; }

        public override object instance => component;

        public ExposedComponent(World world, EntityComponent component) 
        {
            this.world = world;
            this.component = component;
        }

        internal override string GetUniquePropertyTargetPathPrefix() 
        {
            return SerializedPropertyChange.BuildPath( new[] { "EntityComponentProperty", component.guid.ToString() });
        }
    }
}
