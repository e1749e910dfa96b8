/*
 * Holds one planned key edit: the operation type, a target or offset time, the key's bool value
 * stored as 1 or 0, and a KeyInfo naming the key it acts on. BooleanCurveSegmentManager fills
 * lists of these to describe additions, moves and removals. The static creators give shorthands
 * for each kind.
 */
using Entities.Animation.AnimXCurves;


namespace Entities.Helper {
    public class EditCurveOperation {
        public EditOperationType type { get; private set; }
        public EntityTypes.TimeLong timeValue;
        public int keyValue { get; set; }

        public KeyInfo keyReference = KeyInfo.invalid;
        public EntityTypes.TimeLong oldTimeValue;
        public EntityTypes.TimeLong segmentStart;
        public EntityTypes.TimeLong segmentEnd;

        public EditCurveOperation(EditOperationType type, EntityTypes.TimeLong timeValue, bool keyValue, ref KeyInfo keyReference) {
            this.type = type;
            this.timeValue = timeValue;
            this.keyValue = keyValue ? 1 : 0;
            this.keyReference = keyReference;
        }
        public EditCurveOperation(EditOperationType type, EntityTypes.TimeLong timeValue, bool keyValue, int keyIndex) {
            this.type = type;
            this.timeValue = timeValue;
            this.keyValue = keyValue ? 1 : 0;
            // Only the index is set here, for operations that refer to a key by position, as the
            // duplicate cleanup does.
            keyReference = new KeyInfo() { index = keyIndex };
        }
        public EditCurveOperation(EditOperationType type, EntityTypes.TimeLong diffTime, EntityTypes.TimeLong segmentStart, EntityTypes.TimeLong segmentEnd) {
            this.type = type;
            timeValue = diffTime;
            this.segmentStart = segmentStart;
            this.segmentEnd = segmentEnd;
            // This form stores a time difference plus a start and an end instead of a key, so the
            // index is -1.
            keyReference = new KeyInfo() { index = -1 };
        }

        #region creator

        /// <summary>
        /// An Add with KeyInfo.invalid describes a new key at timeValue. The other creators pass
        /// false as the key value, and Remove uses a zero time.
        /// </summary>
        public static EditCurveOperation GetAddCurveOperation(EntityTypes.TimeLong timeValue, bool keyValue) => new EditCurveOperation(EditOperationType.Add, timeValue, keyValue, ref KeyInfo.invalid);
        public static EditCurveOperation GetAddCurveOperation(ref KeyInfo keyReference) => new EditCurveOperation(EditOperationType.Add, EntityTypes.TimeLong.zero, false, ref keyReference);
        public static EditCurveOperation GetMoveCurveOperation(ref KeyInfo keyReference, EntityTypes.TimeLong timeValue) => new EditCurveOperation(EditOperationType.Move, timeValue, false, ref keyReference);
        public static EditCurveOperation GetMoveRangeCurveOperation(EntityTypes.TimeLong diffTime, EntityTypes.TimeLong segmentStart, EntityTypes.TimeLong segmentEnd) => new EditCurveOperation(EditOperationType.MoveRange, diffTime, segmentStart, segmentEnd);
        public static EditCurveOperation GetRemoveCurveOperation(ref KeyInfo keyReference) => new EditCurveOperation(EditOperationType.Remove, EntityTypes.TimeLong.zero, false, ref keyReference);
        #endregion
    }
}
