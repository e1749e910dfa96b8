/*
 * Applies a batch of key edits to one float curve and reverses them, recording each change as a
 * path and argument pair for replay elsewhere. Do walks the operations in order, adding keys,
 * moving them, shifting ranges of them or removing them. It writes index and old-time details back
 * into the shared operation objects. Undo walks a reversed copy of the same list and relies on
 * those written-back details to invert each edit. Redo reruns Do and then raises a change request
 * from the earliest time seen, a step Do itself leaves to the caller.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Entities;
using Entities.Abstractions;
using Entities.Abstractions.Helper;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Connection;
using Entities.Helper;
using EntityTypes;
using Serilog;
using static Serilog.Core.Constants;

// ReSharper disable IdentifierTypo
namespace EntitiesUserFunctions.Commands;

public class EditBoolCurveCommand : ICommand {

    private BaseAction action;
    private FloatCurve curve;
    /// <summary>
    /// Held by reference: Do stores new key indices and previous times in these operation objects,
    /// and Undo and Redo read them back, so the list must stay the same between calls.
    /// </summary>
    private List<EditCurveOperation> curveOperations;

    // ReSharper disable once InconsistentNaming
    public string doPath { get; }
    public string undoPath { get; }
    public object[] doValues { get; set; }
    public object[] undoValues { get; set; }

    /// <summary>
    /// Earliest operation time from the last Do, later passed to the curve's change request in
    /// Redo. Example: operations at times 5 and 2 leave 2 here.
    /// </summary>
    private TimeLong doMinTime;
    private readonly ILogger _logger;

    public EditBoolCurveCommand(BaseAction action, FloatCurve timeCurve, List<EditCurveOperation> operations) {
        this.action = action;

        this.curve = timeCurve;

        this.curveOperations = operations;

        // Both paths are the same fixed string; the per-change paths are held inside doValues and
        // undoValues instead.
        this.doPath = "MultiplePropertiesPrefix";
        this.undoPath = "MultiplePropertiesPrefix";

        this._logger = Logger.GetLogger<EditBoolCurveCommand>();
    }


    /// <summary>
    /// Returns true when at least one edit changed the curve. An empty operation list returns false
    /// at once and leaves doValues as it was. Otherwise doValues ends up as alternating entries: a
    /// path built from the action's path and a change name, then the argument array for that
    /// change, in the order applied.
    /// </summary>
    public bool Do() {
        if (this.curveOperations.Count <= 0)
            return false;

        var collectorList = new List<object>();

        bool affectedCurve = false;
        var minimumTime = TimeLong.maxTime;

        foreach (var curveOperation in this.curveOperations) {
            minimumTime = TimeLong.Min(curveOperation.timeValue, minimumTime);

            // Set on every pass, so it holds the running minimum once the loop ends.
            this.doMinTime = minimumTime;

            // Debug: Check key indexes
            if (curveOperation.type != EditOperationType.Add) {
                // Debug.Assert runs only in builds with DEBUG defined; other builds go on with
                // whatever index is stored.
                Debug.Assert(curveOperation.keyReference.index != -1 && curveOperation.keyReference.index < curve.keyCount, "Debug Not Valid Id");
            }

            switch (curveOperation.type) {
                case EditOperationType.Add:
                    if (curveOperation.keyReference.index != KeyInfo.invalid.index) {
                        // A key that already has an index (a Redo after an Undo) is added again
                        // at its recorded time and value.
                        curve.AddKey(ref curveOperation.keyReference);
                    } else {
                        Debug.Assert(curveOperation.timeValue != KeyInfo.invalid.time, "Not valid key time");
                        Debug.Assert(curveOperation.keyValue > 0, "Not valid key value");

                        int index = curve.AddKey(curveOperation.timeValue, curveOperation.keyValue);
                        // The new key's info, its index included, is written back into the
                        // operation so that Undo can remove the key at that index.
                        curve.GetKeyInfo(index, ref curveOperation.keyReference);
                    }

                    collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "AddKey_FCURVE" }));
                    collectorList.Add(new object[] { curve.path, curveOperation.keyReference.time, curveOperation.keyReference.value });

                    affectedCurve = true;
                    break;
                case EditOperationType.Move: {
                        int index = curveOperation.keyReference.index;

                        if (index != KeyInfo.invalid.index) {
                            // The key's time before the move is kept in the operation so Undo can
                            // move it back.
                            curveOperation.oldTimeValue = curveOperation.keyReference.time;
                            curve.MoveKey(curveOperation.keyReference.index, curveOperation.timeValue);

                            collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "MoveKey_FCURVE" }));
                            collectorList.Add(new object[] { curve.path, curveOperation.keyReference.index, curveOperation.timeValue, curveOperation.keyReference.value });

                            affectedCurve = true;
                        }

                        break;
                    }
                case EditOperationType.MoveRange: {
                        int index = curveOperation.keyReference.index;

                        // An invalid start index means no keys lay in the range; the operation is
                        // logged and skipped.
                        if (index == KeyInfo.invalid.index) {
                            _logger.Warning($"[Entities|EditBoolCurveCommand] MoveRange: unable to find any keys within the given range [{curveOperation.segmentStart}, {curveOperation.segmentEnd}).");
                            break;
                        }

                        if (index != KeyInfo.invalid.index) {

                            KeyInfo keyReference = default;
                            // keyValue is the number of keys from index onward. For a positive
                            // offset the last key moves first, so no key is moved onto or past a
                            // neighbour still at its old time; a negative offset walks from the
                            // first key. Example: index 3, keyValue 2, offset +10 moves key 4 and
                            // then key 3, each ten time units later.
                            if (curveOperation.timeValue > TimeLong.zero) {
                                for (int i = index + curveOperation.keyValue - 1; i >= index; i--) {
                                    curve.GetKeyInfo(i, ref keyReference);

                                    TimeLong time = keyReference.time + curveOperation.timeValue;
                                    curve.MoveKey(keyReference.index, time);

                                    collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "MoveKey_FCURVE" }));
                                    collectorList.Add(new object[] { curve.path, i, time, keyReference.value });

                                    affectedCurve = true;
                                }
                            } else {
                                for (int i = index; i < index + curveOperation.keyValue; i++) {
                                    curve.GetKeyInfo(i, ref keyReference);

                                    TimeLong time = keyReference.time + curveOperation.timeValue;
                                    curve.MoveKey(keyReference.index, time);

                                    collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "MoveKey_FCURVE" }));
                                    collectorList.Add(new object[] { curve.path, i, time, keyReference.value });

                                    affectedCurve = true;
                                }
                            }
                        }

                        break;
                    }
                case EditOperationType.Remove: {
                        int index = curveOperation.keyReference.index;
                        // Remove is done by index. A failure is logged, and that operation is simply
                        // skipped rather than aborting the batch.
                        if (curve.RemoveKeyAt(index)) {
                            collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "RemoveKey_FCURVE" }));
                            collectorList.Add(new object[] { curve.path, index });
                            affectedCurve = true;
                        } else {
                            _logger.Error($"[EditBoolCurveCommand] Do failed to find a key {index} for the curve {curve.path}!");
                        }
                        break;
                    }
            }
        }

        // Only time actions keep a curve collection whose time range is refreshed, and only once
        // after the whole batch.
        if (affectedCurve && this.action is TimeAction ta) {
            ta.fCurves.RequestTimeRangeUpdate();
        }

        doValues = collectorList.ToArray();
        return affectedCurve;
    }

    /// <summary>
    /// Returns true when at least one edit was reversed; an empty list returns false.
    /// </summary>
    public bool Undo() {
        if (this.curveOperations.Count <= 0)
            return false;

        var collectorList = new List<object>();

        bool affectedCurve = false;

        // A reversed copy undoes the last edit first, so each stored index refers to the curve as
        // it stood right after that edit, while the stored list keeps its order for Redo.
        var operationsReversed = new List<EditCurveOperation>(this.curveOperations);
        operationsReversed.Reverse();

        var minimumTime = TimeLong.maxTime;

        foreach (var curveOperation in operationsReversed) {
            // The running minimum includes every operation's time, whatever its type, and is
            // passed to the curve's change request at the end.
            minimumTime = TimeLong.Min(curveOperation.timeValue, minimumTime);

            switch (curveOperation.type) {
                case EditOperationType.Add: {
                        int index = curveOperation.keyReference.index;
                        // The index written back by Do locates the added key; a failed removal is
                        // logged and skipped.
                        if (curve.RemoveKeyAt(index)) {
                            collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "RemoveKey_FCURVE" }));
                            collectorList.Add(new object[] { curve.path, index });

                            affectedCurve = true;
                        } else {
                            _logger.Error($"[EditBoolCurveCommand] Undo failed to remove a key {index} for the curve {curve.path}");
                        }
                        break;
                    }

                case EditOperationType.Move: {
                        int index = curveOperation.keyReference.index;

                        if (index != KeyInfo.invalid.index) {
                            // Restores the time saved in the operation by Do.
                            curve.MoveKey(curveOperation.keyReference.index, curveOperation.oldTimeValue);

                            collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "MoveKey_FCURVE" }));
                            collectorList.Add(new object[] { curve.path, index, curveOperation.oldTimeValue, curveOperation.keyReference.value });

                            affectedCurve = true;
                        }

                        break;
                    }

                case EditOperationType.MoveRange: {
                        int index = curveOperation.keyReference.index;

                        if (index == KeyInfo.invalid.index) {
                            _logger.Warning($"[Entities|EditBoolCurveCommand] MoveRange: unable to find any keys within the given range [{curveOperation.segmentStart}, {curveOperation.segmentEnd}).");
                            break;
                        }

                        if (index != KeyInfo.invalid.index) {
                            KeyInfo keyReference = default;
                            // Mirror of Do's range shift, subtracting the offset: a positive
                            // offset now walks from the first key and a negative one from the
                            // last. Example: index 3, keyValue 2, offset +10 moves key 3 and then
                            // key 4 back ten units.
                            if (curveOperation.timeValue > TimeLong.zero) {
                                for (int i = index; i < index + curveOperation.keyValue; i++) {
                                    curve.GetKeyInfo(i, ref keyReference);

                                    TimeLong time = keyReference.time - curveOperation.timeValue;
                                    curve.MoveKey(keyReference.index, time);

                                    collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "MoveKey_FCURVE" }));
                                    collectorList.Add(new object[] { curve.path, i, time, keyReference.value });

                                    affectedCurve = true;
                                }
                            } else {
                                for (int i = index + curveOperation.keyValue - 1; i >= index; i--) {
                                    curve.GetKeyInfo(i, ref keyReference);

                                    TimeLong time = keyReference.time - curveOperation.timeValue;
                                    curve.MoveKey(keyReference.index, time);

                                    collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "MoveKey_FCURVE" }));
                                    collectorList.Add(new object[] { curve.path, i, time, keyReference.value });

                                    affectedCurve = true;
                                }
                            }
                        }

                        break;
                    }
                case EditOperationType.Remove:
                    // The stored key reference is added again as a key of its recorded time and
                    // value.
                    curve.AddKey(ref curveOperation.keyReference);

                    collectorList.Add(SerializedPropertyChange.BuildPath(new[] { action.TotalPath, "AddKey_FCURVE" }));
                    collectorList.Add(new object[] { curve.path, curveOperation.keyReference.time, curveOperation.keyReference.value });

                    affectedCurve = true;
                    break;
            }
        }

        if (affectedCurve && this.action is TimeAction ta) {
            ta.fCurves.RequestTimeRangeUpdate();
        }

        undoValues = collectorList.ToArray();
        // Undo raises the change request itself, from the earliest operation time.
        this.curve.RaiseChangeRequested(minimumTime);
        return affectedCurve;
    }

    /// <summary>
    /// Do does not raise a change request, so Redo raises it afterwards from the minimum time Do
    /// stored.
    /// </summary>
    public bool Redo() {
        var result = Do();
        curve.RaiseChangeRequested(this.doMinTime);
        return result;
    }
}
