using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.ExposedDetails;

namespace Entities.Helper
{
    /// <summary>
    /// Adds property changes of a constraint to a bundle of commands: each change is the exposed
    /// property path followed by the array of values to set there, the form the bundled commands
    /// are replayed in.
    /// </summary>
    public static class BundleCommandsHelper
    {
        /// <summary>
        /// Bundles setting constraint.propertyName (then subPropertyName, when given) to value. The
        /// path goes through the clip's layer when the action is an instance in layer, else through
        /// the action. Returns false, bundling nothing, when the constraint is not in the action.
        /// </summary>
        public static bool TrySetAndBundleConstraintValue(BaseClip clip, BaseLayer layer, BaseAction action, BaseConstraint constraint,
            string propertyName, string subPropertyName, object value, List<object> bundledCommands)
        {
            if (constraint == null || action == null || bundledCommands == null)
                return false;

            int constraintIndex = -1;
            var constraints = action.baseConstraints;
            for (int i = 0; i < constraints.count; i++)
            {
                if (constraints.GetConstraintByIndex(i)?.guid == constraint.guid)
                {
                    constraintIndex = i;
                    break;
                }
            }
            if (constraintIndex < 0)
                return false;

            var names = new List<object> { "constraints", "containers", constraintIndex, "constraint", propertyName };
            if (!string.IsNullOrEmpty(subPropertyName))
                names.Add(subPropertyName);

            string path;
            if (clip != null && layer is TimeActionInstanceLayer instanceLayer)
            {
                names.InsertRange(0, new object[] { "layers", clip.GetLayers().IndexOf(instanceLayer), "timeAction" });
                path = ExposedPropertyFactory.BuildUniquePropertyTargetPath((IClip)clip, names.ToArray());
            }
            else
            {
                path = ExposedPropertyFactory.BuildUniquePropertyTargetPath(action, names.ToArray());
            }

            bundledCommands.Add(path);
            bundledCommands.Add(new object[] { value });
            return true;
        }
    }
}
