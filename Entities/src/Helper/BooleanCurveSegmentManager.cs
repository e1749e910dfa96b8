/*
 * Derives on-segments from a boolean FloatCurve and plans edits to it as lists of
 * EditCurveOperation rather than changing keys directly. The exceptions are the last-key fix in
 * GenerateSegments and the no-list form of RemoveDublicateKeys. GenerateSegments fills the cached
 * list that AddSegment and PrepareToInsertSegment search, so it must run again after the curve
 * changes. MoveSegment and AddSegment first ask for duplicate cleanup; if any is needed, they
 * return false with only those operations.
 */
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using EntityTypes;
using System.Collections.Generic;

namespace Entities.Helper {
    public class BooleanCurveSegmentManager {
        FloatCurve editCurve;
        BaseLayer layer;
        TimeLong layerStart;
        TimeLong layerEnd;
        List<BoolCurveSegment> segments = new List<BoolCurveSegment>();

        /// <summary>
        /// Edit times use a custom rate of 100. smallestTime is the gap kept between a moved key
        /// and its border. minimumSegmentLength is the shortest remainder a trimmed neighbour may
        /// keep.
        /// </summary>
        static TimeFrameRate editFrameRate = new TimeFrameRate(TimeFrameRateMode.Custom, 100d);
        static TimeLong minimumSegmentLength = new TimeLong(2, editFrameRate);
        static TimeLong smallestTime = new TimeLong(1, editFrameRate);

        public BooleanCurveSegmentManager(FloatCurve boolCurve, BaseLayer l) {
            editCurve = boolCurve;
            // The layer is read as a BaseTimeActionLayer to fetch its time-transform start and
            // end, which bound moves at the ends of the curve.
            layer = l;
            (layer as BaseTimeActionLayer).GetTimeTransformStartEnd(ref layerStart, ref layerEnd);
        }

        public List<BoolCurveSegment> GetSegments() {
            return segments;
        }

        public BaseLayer GetLayer() => layer;

        public FloatCurve GetCurve() => editCurve;

        /// <summary>
        /// A true key opens a segment that closes at the next false key, and any true keys between
        /// them become interior keys. If the scan reaches the last key first, that key is set to
        /// false on the curve and closes the segment. For F,T,T,F,T,F this yields (1,3) and (4,5).
        /// A true key that is itself the last key opens nothing.
        /// </summary>
        public List<BoolCurveSegment> GenerateSegments() {
            List<BoolCurveSegment> newSegments = new List<BoolCurveSegment>();
            int keyCount = editCurve.keyCount;
            int keyIndex = 0;
            while (keyIndex < keyCount) {
                if (editCurve.GetKeyBoolValue(keyIndex)) {
                    int segmentStartIndex = keyIndex;
                    keyIndex++;
                    for (; keyIndex < keyCount; keyIndex++) {
                        if (!editCurve.GetKeyBoolValue(keyIndex) || keyIndex == keyCount - 1) {
                            if (keyIndex == keyCount - 1) {
                                editCurve.SetKeyBoolValue(keyIndex, false);
                            }
                            newSegments.Add(new BoolCurveSegment(editCurve, segmentStartIndex, keyIndex));
                            break;
                        }
                    }
                }
                // After a segment closes, this also steps past its closing key, so that key is
                // never read as a start.
                keyIndex++;
            }
            segments.Clear();
            segments.AddRange(newSegments);
            return newSegments;
        }

        /// <summary>
        /// Left moves only the start key, Right only the end key, and any other side moves both.
        /// The method returns true with an empty list when the clamped offset is zero.
        /// </summary>
        public bool MoveSegment(out List<EditCurveOperation> curveOperations, BoolCurveSegment seg, TimeLong offset, ResizeHandlerSide handlerSide) {
            curveOperations = new List<EditCurveOperation>();
            TimeLong clampedOffset = new TimeLong(offset);
            RemoveDublicateKeys(editCurve, curveOperations);
            if (curveOperations.Count > 0)
                return false;

            // The moved key is capped to stay smallestTime before its right border, and for Left
            // that border is the segment's own end. In steps of smallestTime, take start 100, end
            // 150 and offset 80: the cap is 150 - 100 - 1 = 49.
            if (clampedOffset > TimeLong.zero) {
                TimeLong endTime = seg.endKey.time;
                TimeLong rightBorder = GetRightBorderTime(seg, handlerSide);
                if (handlerSide == ResizeHandlerSide.Left) {
                    TimeLong startTime = seg.startKey.time;
                    clampedOffset = TimeHelper.Clamp(clampedOffset, TimeLong.zero, rightBorder - startTime - smallestTime);
                } else {
                    clampedOffset = TimeHelper.Clamp(clampedOffset, TimeLong.zero, rightBorder - endTime - smallestTime);
                }
            } else if (clampedOffset < TimeLong.zero) {
                TimeLong startTime = seg.startKey.time;
                TimeLong leftBorder = GetLeftBorderTime(seg, handlerSide);
                if (handlerSide == ResizeHandlerSide.Right) {
                    TimeLong endTime = seg.endKey.time;
                    clampedOffset = TimeHelper.Clamp(clampedOffset, leftBorder - endTime + smallestTime, TimeLong.zero);
                } else {
                    clampedOffset = TimeHelper.Clamp(clampedOffset, leftBorder - startTime + smallestTime, TimeLong.zero);
                }
            }

            if (clampedOffset < TimeLong.zero || clampedOffset > TimeLong.zero) {
                TimeLong startTime = seg.startKey.time;
                TimeLong endTime = seg.endKey.time;
                switch (handlerSide) {
                    case ResizeHandlerSide.Left:
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Move, startTime + clampedOffset, true, ref seg.startKey));
                        break;
                    case ResizeHandlerSide.Right:
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Move, endTime + clampedOffset, true, ref seg.endKey));
                        break;
                    default:
                        // The key on the side of travel is queued first. Moving the start first by
                        // an offset at least the segment's length would put it on or past the end
                        // key, which is still at its old time.
                        if (clampedOffset > Time.zero) {
                            curveOperations.Add(new EditCurveOperation(EditOperationType.Move, endTime + clampedOffset, false, ref seg.endKey));
                            curveOperations.Add(new EditCurveOperation(EditOperationType.Move, startTime + clampedOffset, true, ref seg.startKey));
                        } else {
                            curveOperations.Add(new EditCurveOperation(EditOperationType.Move, startTime + clampedOffset, true, ref seg.startKey));
                            curveOperations.Add(new EditCurveOperation(EditOperationType.Move, endTime + clampedOffset, false, ref seg.endKey));
                        }
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// For Right, the segment's start is the border. For Left and Both, the border is the
        /// previous key, or layerStart minus smallestTime for the first key. That lets the clamp
        /// bring the start to exactly layerStart.
        /// </summary>
        TimeLong GetLeftBorderTime(BoolCurveSegment seg, ResizeHandlerSide handlerSide) {
            switch (handlerSide) {
                case ResizeHandlerSide.Right:
                    return seg.startKey.time;
                case ResizeHandlerSide.Left:
                case ResizeHandlerSide.Both:
                    if (seg.startKeyIndex > 0) {
                        return editCurve.GetKeyTime(seg.startKeyIndex - 1);
                    }
                    return layerStart - smallestTime;
                default:
                    return layerStart;
            }
        }

        /// <summary>
        /// For Left, the segment's end is the border. For Right and Both, it is the next key, or
        /// layerEnd for the last key, so an end key can reach at most layerEnd minus smallestTime.
        /// </summary>
        TimeLong GetRightBorderTime(BoolCurveSegment seg, ResizeHandlerSide handlerSide) {
            switch (handlerSide) {
                case ResizeHandlerSide.Left:
                    return seg.endKey.time;
                case ResizeHandlerSide.Right:
                case ResizeHandlerSide.Both:
                    if (seg.endKeyIndex < editCurve.keyCount - 1) {
                        return editCurve.GetKeyTime(seg.endKeyIndex + 1);
                    }
                    return layerEnd;
                default:
                    return layerEnd;
            }
        }

        /// <summary>
        /// Marks every key whose bool equals the last kept value, starting from false, so a leading
        /// false key is dropped. For F,T,T,F,T,F, indices 0 and 2 go, leaving T,F,T,F. A true last
        /// key is also dropped, and a false key is added at its time.
        /// </summary>
        public static void RemoveDublicateKeys(FloatCurve curve, List<EditCurveOperation> curveOperations = null) {
            int keyCount = curve.keyCount;
            if (keyCount == 0)
                return;

            List<int> duplicateIndices = new List<int>();
            bool previousValue = false;
            for (int i = 0; i < keyCount; i++) {
                bool value = curve.GetKeyBoolValue(i);
                if (value == previousValue) {
                    duplicateIndices.Add(i);
                } else {
                    previousValue = value;
                }
            }

            bool endsWithTrueKey = false;
            TimeLong lastKeyTime = TimeLong.zero;
            if (curve.GetKeyBoolValue(keyCount - 1)) {
                if (duplicateIndices.Count == 0 || duplicateIndices[duplicateIndices.Count - 1] != keyCount - 1)
                    duplicateIndices.Add(keyCount - 1);
                endsWithTrueKey = true;
                lastKeyTime = curve.GetKeyTime(keyCount - 1);
            }

            // With a list, Remove operations carry the original indices in ascending order, and
            // the curve stays unchanged. Without a list, keys are removed from the highest index
            // down, so each pending index still points at its key.
            if (curveOperations != null) {
                foreach (int index in duplicateIndices)
                    curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, index));
                if (endsWithTrueKey)
                    curveOperations.Add(new EditCurveOperation(EditOperationType.Add, lastKeyTime, false, ref KeyInfo.invalid));
            } else {
                for (int i = duplicateIndices.Count - 1; i >= 0; i--) {
                    curve.RemoveKeyAt(duplicateIndices[i]);
                }
                if (endsWithTrueKey)
                    curve.AddKey(lastKeyTime, 0f);
            }
        }

        public bool AddSegment(out List<EditCurveOperation> curveOperations, TimeLong requestedTime) {
            curveOperations = new List<EditCurveOperation>();
            foreach (BoolCurveSegment segment in segments) {
                if (segment.segmentRange.IsInside(requestedTime)) {
                    return false;
                }
            }

            RemoveDublicateKeys(editCurve, curveOperations);
            if (curveOperations.Count > 0)
                return false;

            BoolCurveSegment previousSegment = null;
            BoolCurveSegment nextSegment = null;
            // Segments are in key order from GenerateSegments. This loop therefore finds the last
            // segment ending before the time and the first one starting after it.
            foreach (BoolCurveSegment segment in segments) {
                if (requestedTime > segment.segmentRange.end) {
                    previousSegment = segment;
                } else if (requestedTime < segment.segmentRange.start) {
                    nextSegment = segment;
                    break;
                }
            }

            TimeLong freeStart = previousSegment != null ? previousSegment.segmentRange.end : TimeLong.zero;
            TimeLong freeEnd = nextSegment != null ? nextSegment.segmentRange.start : TimeLong.maxTime;
            // The segment spans 10 steps of TimeLong(1, 100d) on each side of the time, kept one
            // step inside the gap. For a request at 500, a previous end of 495 and a next start of
            // 600, the result is max(490, 496) = 496 and min(510, 599) = 510.
            TimeLong newStart = TimeLong.Max(requestedTime - new TimeLong(10, 100d), freeStart + new TimeLong(1, 100d));
            TimeLong newEnd = TimeLong.Min(requestedTime + new TimeLong(10, 100d), freeEnd - new TimeLong(1, 100d));
            if (newEnd < newStart || newEnd - newStart < new Time(2))
                return false;

            BoolCurveSegment newSegment = new BoolCurveSegment(editCurve, 0, 0);
            PrepareToInsertSegment(newSegment, curveOperations);
            // A new segment is a true start key followed by a false end key.
            curveOperations.Add(new EditCurveOperation(EditOperationType.Add, newStart, true, ref KeyInfo.invalid));
            curveOperations.Add(new EditCurveOperation(EditOperationType.Add, newEnd, false, ref KeyInfo.invalid));
            return true;
        }

        /// <summary>
        /// A segment lying strictly inside seg is removed. If seg overlaps a segment's start, that
        /// start moves one step after seg's end. If seg overlaps a segment's end, that end moves
        /// one step before seg's start. A trimmed remainder shorter than minimumSegmentLength is
        /// removed instead, and a segment containing seg gets no operation.
        /// </summary>
        void PrepareToInsertSegment(BoolCurveSegment seg, List<EditCurveOperation> curveOperations = null) {
            TimeLong segStart = seg.startKey.time;
            TimeLong segEnd = seg.endKey.time;
            foreach (BoolCurveSegment other in segments) {
                TimeLong otherStart = other.startKey.time;
                TimeLong otherEnd = other.endKey.time;
                if (segEnd < otherStart || segStart > otherEnd) {
                    continue;
                }

                if (segEnd > otherEnd && segStart < otherStart) {
                    curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref other.startKey));
                    curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref other.endKey));
                } else if (segEnd > otherStart && segStart < otherStart) {
                    // For example, with seg at 100 to 200 and other at 150 to 400, other's start
                    // moves to 201. Had other ended at 201, nothing would remain, so it would be
                    // removed.
                    TimeLong newStart = segEnd + new TimeLong(1, 100d);
                    if (otherEnd - newStart < minimumSegmentLength) {
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref other.startKey));
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref other.endKey));
                    } else {
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Move, newStart, true, ref other.startKey));
                    }
                } else if (segEnd > otherEnd && segStart < otherEnd) {
                    TimeLong newEnd = segStart - new TimeLong(1, 100d);
                    if (newEnd - otherStart < minimumSegmentLength) {
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref other.startKey));
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref other.endKey));
                    } else {
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Move, newEnd, false, ref other.endKey));
                    }
                }
            }
        }

        /// <summary>
        /// Removes every key from the start index to the end index inclusive, interior keys too.
        /// They are listed from the highest index down, so applying them in order does not shift
        /// the keys still pending.
        /// </summary>
        public List<EditCurveOperation> RemoveSegment(BoolCurveSegment seg) {
            List<EditCurveOperation> operations = new List<EditCurveOperation>();
            int keySpan = seg.endKeyIndex - seg.startKeyIndex;
            KeyInfo[] keys = new KeyInfo[keySpan + 1];
            editCurve.GetKeyInfos(seg.startKeyIndex, keySpan + 1, keys);
            for (int i = keySpan; i >= 0; i--) {
                operations.Add(new EditCurveOperation(EditOperationType.Remove, keys[i].time, false, ref keys[i]));
            }
            return operations;
        }
    }
}
