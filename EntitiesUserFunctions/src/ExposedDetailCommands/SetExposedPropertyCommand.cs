/*
 * Sets the value of one exposed leaf property as an undoable command, with the same target path
 * for do and undo. Reference-typed leaves are stored as id strings rather than objects, so for
 * those cases the payloads and the values passed to SetValue are strings; for other leaves they
 * are the raw values. Both the old and the new value are fixed in the constructor.
 */
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Components;
using Entities.Components.Reference;
using Entities.ExposedDetails.DetailContainers;

namespace EntitiesUserFunctions.Commands.ExposedDetailCommands {
    public class SetExposedPropertyCommand : ICommand {
        /// <summary>
        /// Captured at construction rather than in Do, so Undo restores the value that was present
        /// when the command was created.
        /// </summary>
        private object oldValue;
        private object newValue;
        private ExposedLeaf exposedPropertyContainer;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        public SetExposedPropertyCommand(ExposedLeaf exposedPropertyContainer, object newValue) {
            this.exposedPropertyContainer = exposedPropertyContainer;
            switch (exposedPropertyContainer)
            {
                // For each reference case the old id comes from the current reference and the new
                // one from the passed object's guid; if newValue is not of the matching type, the
                // as-cast yields null and the stored new value is null.
                case ExposedEntityReference _:
                    oldValue = ((EntityReference)exposedPropertyContainer.GetValue()).entityId.ToString();
                    this.newValue = (newValue as Entity)?.guid.ToString();
                    break;
                case ExposedComponentReference _:
                    oldValue = ((IComponentReference)exposedPropertyContainer.GetValue()).ComponentID.ToString();
                    this.newValue = (newValue as EntityComponent)?.guid.ToString();
                    break;
                case ExposedClipReference _:
                    oldValue = ((ClipReference)exposedPropertyContainer.GetValue()).clipId.ToString();
                    this.newValue = (newValue as AnimationClip)?.guid.ToString();
                    break;
                case ExposedActionReference _:
                    oldValue = ((IActionReference)exposedPropertyContainer.GetValue()).GetActionID().ToString();
                    this.newValue = (newValue as BaseAction)?.guid.ToString();
                    break;
                default:
                    oldValue = exposedPropertyContainer.GetValue();
                    this.newValue = newValue;
                    break;
            }

            doPath = undoPath = exposedPropertyContainer.GetUniquePropertyTargetPath();
            doValues = new object[] { this.newValue };
            undoValues = new object[] { oldValue };
        }

        public bool Do() {
            exposedPropertyContainer.SetValue(newValue);
            return true;
        }

        public bool Redo() {
            exposedPropertyContainer.SetValue(newValue);
            return true;
        }

        public bool Undo() {
            exposedPropertyContainer.SetValue(oldValue);
            return true;
        }
    }
}
