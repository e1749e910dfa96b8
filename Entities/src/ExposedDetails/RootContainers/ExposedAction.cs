/*
 * Root detail exposing a BaseAction's properties, keeping the world so nested references can be
 * resolved; its property paths start with the literal "ActionProperty" and the action's guid.
 */
using Entities.Animation.Actions;
using Entities.Connection;
using Entities.Persistence;

namespace Entities.ExposedDetails.RootContainers 
{
    public class ExposedAction : BaseExposedRootDetail 
    {
        public BaseAction action { get; private set; }

        public override object instance => action;

        public ExposedAction(World world, BaseAction action) 
        {
            this.world = world;
            this.action = action;
        }

        internal override string GetUniquePropertyTargetPathPrefix() 
        {
            return SerializedPropertyChange.BuildPath(new[] { "ActionProperty", action.guid.ToString() });
        }
    }
}
