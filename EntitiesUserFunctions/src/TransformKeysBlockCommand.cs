/*
 * Shifts a block of selected keys on one curve, and on optional extra curves in parallel, by a
 * two-dimensional offset. Y is added to key values and X, converted to a time, is added to key
 * times. The constructor trims the selection mask to the span between its first and last selected
 * entries. Do then uses that span's start and length as key indices.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions;
using Entities.Animation;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves.Collection;
using Entities.Connection;
using EntityTypes;

namespace EntitiesUserFunctions.Commands {
    public class TransformKeysBlockCommand : ICommand {

        private FloatCurve curve;
        private List<FloatCurve> testCurves;

        private Vector2 offset;
        private byte[] selectionMask;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; set; }
        public object[] undoValues { get; }

        private int selectMaskStart = 0;


        public TransformKeysBlockCommand(FloatCurve curve, List<FloatCurve> testCurves, Vector2 offset, byte[] selectionMask) {
            this.curve = curve;
            this.offset = offset;

            this.testCurves = testCurves;

            // FindIndex gives -1 when no byte is above zero; the trimmed mask then stays null and
            // Do does nothing. Example: {0,1,0,1,1,0} gives start 1, end 4 and a trimmed mask of
            // {1,0,1,1}.
            this.selectMaskStart = Array.FindIndex(selectionMask, e => e > 0);

            if (selectMaskStart >= 0) {
                int selectMaskEnd = Array.FindLastIndex(selectionMask, e => e > 0);

                this.selectionMask = new byte[selectMaskEnd - selectMaskStart + 1];
                Array.Copy(selectionMask, selectMaskStart, this.selectionMask, 0, (selectMaskEnd - selectMaskStart + 1));
            }
        }

        public bool Do() {
            if (this.selectMaskStart < 0 || this.selectionMask == null) return false;

            // Offsets within 0.0001 of zero are treated as no change.
            if (Math.Abs(this.offset.Y) > 0.0001f) {
                for (int i = 0; i < selectionMask.Length; i++) {
                    // Every index from the start through the last selected entry is shifted, one
                    // per byte of the trimmed mask.
                    this.curve.AddKeyValue(this.selectMaskStart + i, this.offset.Y);
                }

                if (this.testCurves != null) {
                    // Each extra curve is handled by its own parallel task; the tasks only read
                    // this command's fields.
                    Parallel.ForEach(this.testCurves, (a) => TransformValue(a, offset.Y));
                }
            }

            List<SelectionRegion> regions = new List<SelectionRegion>();
            SelectionMaskToRegions(regions, this.selectionMask, this.selectMaskStart);

            if (Math.Abs(this.offset.X) > 0.0001f) {
                // The X offset is turned into a time through the double constructor.
                TimeLong offsetTime = new TimeLong((double)this.offset.X);
                for (int i = 0; i < selectionMask.Length; i++) {
                    this.curve.AddKeyTime(this.selectMaskStart + i, offsetTime);
                }

                if (this.testCurves != null) {
                    Parallel.ForEach(this.testCurves, (a) => TransformTime(a, offsetTime));
                }
            }

            return false;
        }

        private void TransformValue(FloatCurve curve, float offsetValue) {
            for (int i = 0; i < selectionMask.Length; i++) {
                curve.AddKeyValue(this.selectMaskStart + i, this.offset.Y);
            }
        }

        private void TransformTime(FloatCurve curve, TimeLong offsetTime) {
            for (int i = 0; i < selectionMask.Length; i++) {
                curve.AddKeyTime(this.selectMaskStart + i, offsetTime);
            }
        }

        /// <summary>
        /// Turns runs of nonzero bytes into inclusive index regions shifted by the offset. After
        /// each run the inner loop leaves i on the zero byte or at the end, and the outer loop then
        /// steps past it. Example: {1,0,1,1} with offset 1 gives regions 1 to 1 and 3 to 4.
        /// </summary>
        private void SelectionMaskToRegions(List<SelectionRegion> regions, byte[] selectionMask, int selectionStartOffset = 0) {
            if (selectionMask == null || selectionMask.Length == 0) return;

            for (int i = 0; i < selectionMask.Length; i++) {
                if (selectionMask[i] > 0) {
                    int start = selectionStartOffset + i;
                    i++;
                    for (; i < selectionMask.Length; i++) {
                        if (selectionMask[i] == 0) {
                            break;
                        }
                    }
                    int end = selectionStartOffset + i - 1;
                    regions.Add(new SelectionRegion(start, end));
                }
            }
        }

        /// <summary>
        /// Holds an inclusive pair of key indices.
        /// </summary>
        private struct SelectionRegion {
            public SelectionRegion(int first, int last) {
                this.firstElement = first;
                this.lastElement = last;
            }

            internal int firstElement { get; }
            internal int lastElement { get; }
        }


        public bool Redo() {
            return false;
        }

        public bool Undo() {
            return false;
        }
    }
}
