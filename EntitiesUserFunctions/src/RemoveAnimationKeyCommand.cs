/*
 * Removes one key of a float curve by index and restores it on Undo. The key's time and value, and
 * the paths and values describing both directions, are all fixed at construction, so they describe
 * the curve as it was then. Redo repeats Do.
 */
using Entities;
using Entities.Abstractions;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves;
using Entities.Connection;
using EntityTypes;
using System;

namespace EntitiesUserFunctions.Commands {
    public class RemoveAnimationKeyCommand : ICommand {

        private BaseAction parentAction;
        private FloatCurve timeCurve;
        private int index;
        private TimeLong oldTime;
        private float oldValue;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        public RemoveAnimationKeyCommand(BaseAction parentAction, FloatCurve timeCurve, int index) {
            this.parentAction = parentAction ?? throw new ArgumentNullException(nameof(parentAction));
            this.timeCurve = timeCurve ?? throw new ArgumentNullException(nameof(timeCurve));
            this.index = index;

            if (index < 0 || index >= timeCurve.keyCount)
                throw new ArgumentOutOfRangeException(nameof(index), index, "Index is out of range of curve.");

            // Kept so Undo can add the key back by time and value rather than by index.
            this.oldTime = timeCurve.GetKeyTime(index);
            this.oldValue = timeCurve.GetKeyValue(index);

            this.doPath = SerializedPropertyChange.BuildPath(new[] { parentAction.TotalPath, "RemoveKey_FCURVE" });
            this.undoPath = SerializedPropertyChange.BuildPath(new[] { parentAction.TotalPath, "AddKey_FCURVE" });

            this.doValues = new object[] { timeCurve.path, index };
            this.undoValues = new object[] { timeCurve.path, oldTime, oldValue };
        }

        public bool Do() {
            // The result of the removal is ignored; Do reports true either way.
            timeCurve.RemoveKeyAt(index);

            // Only a time action has a curve collection whose time range is refreshed.
            if (parentAction is TimeAction ta) {
                ta.fCurves.RequestTimeRangeUpdate();
            }

            return true;
        }

        public bool Redo() => Do();

        public bool Undo() {
            // Re-created from the old time and value; no index is passed.
            timeCurve.AddKey(oldTime, oldValue);

            if (parentAction is TimeAction ta) {
                ta.fCurves.RequestTimeRangeUpdate();
            }

            return true;
        }
    }
}
