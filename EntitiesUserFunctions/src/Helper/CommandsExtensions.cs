/*
 * Turns bundled command data into one path and payload for committing.
 */
using System.Collections.Generic;

namespace EntitiesUserFunctions.Commands.Helper {
    public static class CommandsExtensions {
        public static bool CommitBundledCommands(this List<object> bundledCommands, out string doPath, out object[] doValues) {
            // Two entries are one path plus its values; more go out whole under
            // "MultiplePropertiesPrefix"; fewer return false with an empty path and null values.
            if (bundledCommands.Count == 2) {
                doPath = (string) bundledCommands[0];
                doValues = (object[]) bundledCommands[1];
            }
            else if (bundledCommands.Count > 2) {
                doPath = "MultiplePropertiesPrefix";
                doValues = bundledCommands.ToArray();
            }
            else {
                doPath = string.Empty;
                doValues = null;
                return false;
            }
            return true;
        }
    }
}
