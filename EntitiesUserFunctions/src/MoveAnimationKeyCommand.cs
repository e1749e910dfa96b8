/*
 * Moves one key of a float curve to a new time and value, and back again. The target can be fixed
 * at construction or supplied later through Move, which applies it straight away. After Move, Do
 * only records the change rather than applying it twice. Undo and Redo re-apply the old or the new
 * time and value captured by the command.
 */
using Entities;
using Entities.Abstractions;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves;
using Entities.Connection;
using EntityTypes;

namespace EntitiesUserFunctions.Commands {
    public class MoveAnimationKeyCommand : ICommand {

        private BaseAction parentAction;
        private FloatCurve timeCurve;
        private int index;

        private TimeLong newTime;
        private float newValue;
        private TimeLong oldTime;
        private float oldValue;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        /// <summary>
        /// True until Move has applied the target to the curve; while true, Do performs the move
        /// itself.
        /// </summary>
        private bool isDirty = true;

        public MoveAnimationKeyCommand(BaseAction parentAction, FloatCurve timeCurve, int index, TimeLong time, float value) {
            this.parentAction = parentAction ?? throw new System.ArgumentNullException(nameof(parentAction));
            this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));
            this.index = index;

            this.newTime = time;
            this.newValue = value;

            if (index < 0 || index >= timeCurve.keyCount)
                throw new System.ArgumentOutOfRangeException(nameof(index), index, "Index is out of range of curve.");

            // The key's state before any change, used by Undo and undoValues.
            this.oldTime = timeCurve.GetKeyTime(index);
            this.oldValue = timeCurve.GetKeyValue(index);

            this.doPath = this.undoPath = SerializedPropertyChange.BuildPath(new[] { parentAction.TotalPath, "MoveKey_FCURVE" });
        }

        /// <summary>
        /// The target time and value stay at their defaults until Move sets them.
        /// </summary>
        public MoveAnimationKeyCommand(BaseAction parentAction, FloatCurve timeCurve, int index) {
            this.parentAction = parentAction ?? throw new System.ArgumentNullException(nameof(parentAction));
            this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));
            this.index = index;

            if (index < 0 || index >= timeCurve.keyCount)
                throw new System.ArgumentOutOfRangeException(nameof(index), index, "Index is out of range of curve.");

            this.oldTime = timeCurve.GetKeyTime(index);
            this.oldValue = timeCurve.GetKeyValue(index);

            this.doPath = this.undoPath = SerializedPropertyChange.BuildPath(new[] { parentAction.TotalPath, "MoveKey_FCURVE" });
        }

        public void Move(TimeLong time, float value) {
            this.newTime = time;
            this.newValue = value;

            MoveNoUpdate(time, value);

            isDirty = false;
        }

        /// <summary>
        /// Sets the value first and then moves the key, both by the same index. Example: key 2 at
        /// time 10 with value 1, given time 15 and value 3, ends at time 15 with value 3; Undo
        /// passes 10 and 1.
        /// </summary>
        private void MoveNoUpdate(TimeLong time, float value) {
            timeCurve.SetKeyValue(index, value);
            timeCurve.MoveKey(index, time);

            if (parentAction is TimeAction ta) {
                ta.fCurves.RequestTimeRangeUpdate();
            }
        }

        public bool Do() {
            if (isDirty) {
                MoveNoUpdate(newTime, newValue);
            }

            // Do and undo values share one form (curve path, index, time, value) matching the
            // single move path built in the constructor.
            this.doValues = new object[] { timeCurve.path, index, newTime, newValue };
            this.undoValues = new object[] { timeCurve.path, index, oldTime, oldValue };

            return true;
        }

        public bool Redo() {
            MoveNoUpdate(newTime, newValue);
            return true;
        }

        public bool Undo() {
            MoveNoUpdate(oldTime, oldValue);
            return true;
        }
    }
}
