/*
 * Shifts a set of keys of one float curve by a time and value offset and can reverse the shift.
 * Key indices are copied from the given key infos at construction, so the keys are addressed by
 * position afterwards. Move applies an offset live and remembers the total, and Do applies the
 * stored offset only if Move never ran. Undo adds the negated total and Redo adds the same total
 * again.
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
    public class MoveMultipleAnimationKeysCommand : ICommand {
        private readonly BaseAction parentAction;
        private readonly FloatCurve timeCurve;

        private TimeLong offsetTime;
        private float offsetValue;

        private int[] keysIndices;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        /// <summary>
        /// True until Move has changed the curve; Do applies the offset only while it stays true.
        /// </summary>
        private bool isDirty = true;

        public MoveMultipleAnimationKeysCommand(BaseAction parentAction, FloatCurve timeCurve, KeyInfo[] keys, TimeLong timeDifference, float valueDifference) {
            this.parentAction = parentAction ?? throw new System.ArgumentNullException(nameof(parentAction));
            this.timeCurve = timeCurve ?? throw new System.ArgumentNullException(nameof(timeCurve));

            if (keys == null)
                throw new System.ArgumentNullException(nameof(keys));

            this.keysIndices = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++) {
                this.keysIndices[i] = keys[i].index;
            }

            this.offsetTime = timeDifference;
            this.offsetValue = valueDifference;

            this.doPath = this.undoPath = SerializedPropertyChange.BuildPath(new[] { parentAction.TotalPath, "MoveMultipleKeys_FCURVE" });
        }

        /// <summary>
        /// Offsets stay zero here until Move supplies them.
        /// </summary>
        public MoveMultipleAnimationKeysCommand(BaseAction parentAction, FloatCurve timeCurve, KeyInfo[] keys) {
            this.parentAction = parentAction ?? throw new ArgumentNullException(nameof(parentAction));
            this.timeCurve = timeCurve ?? throw new ArgumentNullException(nameof(timeCurve));

            if (keys == null)
                throw new ArgumentNullException(nameof(keys));

            this.keysIndices = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++) {
                this.keysIndices[i] = keys[i].index;
            }

            this.doPath = this.undoPath = SerializedPropertyChange.BuildPath(new[] { parentAction.TotalPath, "MoveMultipleKeys_FCURVE" });
        }

        /// <summary>
        /// The arguments are the total offset from the start position, not an increment. Each call
        /// applies only the change since the previous call to the current keys.
        /// </summary>
        public void Move(TimeLong timeDif, float value) {
            // The first call applies the whole offset; later calls apply only the difference from
            // the last total. Example: Move(5, 1) adds 5 and 1, then Move(8, 1.5) adds 3 and 0.5,
            // leaving totals of 8 and 1.5.
            if (isDirty)
                MoveNoUpdate(timeDif, value);
            else
                MoveNoUpdate(timeDif - this.offsetTime, value - this.offsetValue);

            this.offsetTime = timeDif;
            this.offsetValue = value;

            isDirty = false;
        }

        private void MoveNoUpdate(TimeLong time, float value) {
            for (int i = 0; i < keysIndices.Length; i++) {
                // Adds to each key's existing value and time rather than setting them, so every
                // call is relative to where the keys are now.
                timeCurve.AddKeyValue(keysIndices[i], value);
                timeCurve.AddKeyTime(keysIndices[i], time);
            }

            if (parentAction is TimeAction ta) {
                ta.fCurves.RequestTimeRangeUpdate();
            }
        }

        public bool Do() {
            if (isDirty)
                MoveNoUpdate(offsetTime, offsetValue);

            this.doValues = new object[] { timeCurve.path, keysIndices, offsetTime, offsetValue };
            // undoValues carry the negated totals, the same offset Undo applies.
            this.undoValues = new object[] { timeCurve.path, keysIndices, TimeLong.zero - offsetTime, -offsetValue };

            return true;
        }

        public bool Redo() {
            MoveNoUpdate(offsetTime, offsetValue);
            return true;
        }

        public bool Undo() {
            MoveNoUpdate(TimeLong.zero - offsetTime, -offsetValue);
            return true;
        }
    }
}
