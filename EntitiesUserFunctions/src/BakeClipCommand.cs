/*
 * Bakes a source clip's animation into keyframe curves on one animatable target by stepping the
 * world's playback through a time range and sampling every animatable path at each step. Do first
 * finds or creates a time-action layer and one curve per path, emptying existing curves after
 * copying their keys. It then steps the playback, reads each path through an accessor chosen once
 * per curve, and writes keys either directly or through ConstKeyReducer. Finally it either pushes
 * the layer into the supplied clip and makes that clip active, or wraps it in a new CharacterClip
 * handed to the world.
 */
using Entities;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using Entities.Helper;
using EntityTypes;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace EntitiesUserFunctions.Commands
{
    public partial class BakeClipCommand : ICommand
    {
        readonly ILogger _logger;

        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }

        /// <summary>
        /// Sampling inputs set by the constructor; the world is both what gets played back and
        /// where new clips are registered.
        /// </summary>
        Entities.Persistence.World world = null;
        BaseClip sourceClip = null;
        AnimatableComponent targetAnimatable = null;
        BaseClip writeIntoCharacterClip = null;
        /// <summary>
        /// A null range, or one with zero or negative duration, makes baking use the source clip's
        /// own start and end times.
        /// </summary>
        TimeRangeLong bakeRange = null;
        /// <summary>
        /// Zero or negative means use the default step chosen in Do.
        /// </summary>
        TimeLong bakeStep = TimeLong.zero;
        /// <summary>
        /// When true, keys go through ConstKeyReducer, which may skip a sample, unless a path's
        /// attribute sets skipKeyReducer.
        /// </summary>
        bool useConstKeyReducer = true;
        /// <summary>
        /// When true, an existing layer in the target clip is never reused, and a new layer is
        /// always added to it.
        /// </summary>
        bool bakeIntoNewLayer = false;

        public BakeClipCommand(Entities.Persistence.World world,
            BaseClip sourceClip,
            AnimatableComponent targetAnimatable,
            AnimationClip targetClip = null)
        {
            this.world = world;
            this.sourceClip = sourceClip;
            this.targetAnimatable = targetAnimatable;
            // Null means Do creates a new CharacterClip instead of writing into an existing clip.
            writeIntoCharacterClip = targetClip;
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<BakeClipCommand>();
        }

        public bool Do()
        {
            _logger.Information($"Doing Baking A Clip {sourceClip?.name ?? "Empty Name"}");

            // Timer Test
            Stopwatch sw = Stopwatch.StartNew();
            int curveBacked = 0;
            int keyBacked = 0;

            if (world == null ||
                sourceClip == null ||
                targetAnimatable == null)
            {
                _logger.Warning($"Some input data is null");
                return false;
            }

            // Prepare target clips
            Entity rootTarget = targetAnimatable.entity.root;
            string clipName = rootTarget.name + " Clip";
            // Counts scene clips whose name contains "<root name> Clip" to number new names; with
            // root "Hero" and two matching clips, a new layer is named "Hero Clip Data 3" and a
            // new clip "Hero Clip 3".
            int numClipWithSameTargetFound =
            new List<Entities.Animation.ClipPlayer.IClipPlayer>(world.animation.sceneAnimationClips)
                .FindAll(x => x.name.Contains(clipName)).Count;

            BaseTimeActionLayer mainLayer = null;

            // Look up targetlayer
            if (writeIntoCharacterClip != null && !bakeIntoNewLayer)
            {
                // Reuses the first BaseTimeActionLayer already aimed at this animatable, so a
                // rebake overwrites its curves instead of stacking another layer.
                foreach (var l in writeIntoCharacterClip.GetLayers())
                {
                    if (l.mainTarget?.component == targetAnimatable &&
                        l is BaseTimeActionLayer)
                    {
                        mainLayer = l as BaseTimeActionLayer; break;
                    }
                }
            }

            // Create
            if (mainLayer == null)
            {
                mainLayer =
                    new TimeActionInstanceLayer(clipName + " Data " + (numClipWithSameTargetFound + 1));
                mainLayer.SetMainTarget(targetAnimatable);
            }

            // The time action for this clip
            var mainAction = mainLayer.typedAction;

            // The paths of the curves
            var paths = targetAnimatable.GetPathsForAnimationTargets();

            // Prepare FCurves
            Dictionary<Entities.Animation.AnimXCurves.IAnimationCurve, Entities.Reflection.IDeepAccessor> accessorDict =
            new Dictionary<Entities.Animation.AnimXCurves.IAnimationCurve, Entities.Reflection.IDeepAccessor>();
            // Each path gets exactly one curve, keyed by its string form; two paths with the same
            // string would reach the same curve, and Dictionary.Add would then throw.
            foreach (var p in paths)
            {
                string pStr = p.ToString();

                // Get existing curve or make a new one
                var fCurve = mainAction.GetFCurve(mainAction.targetReferenceKey, pStr);
                if (fCurve == null)
                {
                    // No curve for this path, create a new one
                    fCurve = mainAction.CreateDefaultFCurveForType(p.targetProperty.AccessorType, 0, true);
                    mainAction.AddFCurve(mainAction.targetReferenceKey, pStr, fCurve);
                }
                else
                {
                    // Clear keys in existing curve
                    overwrittenCurves[fCurve] = fCurve.Copy();
                    fCurve.Clear();
                }

                // Get accessor
                if (p.attribute.syncOnLiveInput)
                    accessorDict.Add(fCurve, p.targetProperty);
                else
                    accessorDict.Add(fCurve, targetAnimatable.ResolvePath(p.ToString()).targetProperty);

                curveBacked++;
            }

            // Calculate the time range
            TimeLong startBake = sourceClip.GetStartTime();
            TimeLong endBake = sourceClip.GetEndTime();
            TimeLong step =
                    bakeStep > TimeLong.zero ? bakeStep : new TimeLong(1, 100d);

            // The range passed in replaces the clip's range only if its duration is positive.
            if (bakeRange != null && bakeRange.duration.GetSeconds() > 0)
            {
                startBake = bakeRange.start;
                endBake = bakeRange.end;
            }

            // Start baking
            for (TimeLong t = startBake;
                t <= endBake;
                t += step)
            {
                // World jump to the target time
                world.PlaybackAtTime(t);

                // Update each property to corresponding FCurves
                foreach (var p in paths)
                {
                    string pStr = p.ToString();
                    var fCurve = mainAction.GetFCurve(mainAction.targetReferenceKey, pStr);
                    if (fCurve == null) continue;

                    // Add new key on each curve
                    object value = accessorDict[fCurve].GetValue();

                    // Set the value depending of its type
                    if (!useConstKeyReducer || p.attribute.skipKeyReducer)
                    {
                        // This direct path accepts only float, int, Vector3 and Quaternion; bool
                        // and enum values, which the reducer branch accepts, throw here.
                        switch (value)
                        {
                            case float floatValue:
                                fCurve.AddKey(t, floatValue);
                                break;

                            case int intValue:
                                fCurve.AddKey(t, intValue);
                                break;

                            case Vector3 vec3Value:
                                fCurve.AddKey(t, vec3Value);
                                break;

                            case Quaternion quatValue:
                                fCurve.AddKey(t, quatValue);
                                break;

                            default:
                                throw new InvalidOperationException();
                        }

                        keyBacked++;
                    }
                    else
                    {
                        // Int, bool and enum values are stored on a float curve: a bool becomes 1
                        // or 0 and an enum becomes its numeric value; the key time is rebuilt from
                        // t's value in seconds.
                        bool keyAdded = false;
                        if (value is Quaternion quaternion)
                        {
                            keyAdded = ConstKeyReducer.AddKeyWithTest(
                                fCurve as Entities.Animation.AnimXCurves.QuaternionCurve, quaternion, TimeLong.Seconds(t.GetSeconds()));
                        }
                        else if (value is Vector3 vector3)
                        {
                            keyAdded = ConstKeyReducer.AddKeyWithTest(
                                fCurve as Entities.Animation.AnimXCurves.Vector3Curve, vector3, TimeLong.Seconds(t.GetSeconds()));
                        }
                        else if (value is float floatValue)
                        {
                            keyAdded = ConstKeyReducer.AddKeyWithTest(
                                fCurve as Entities.Animation.AnimXCurves.FloatCurve, floatValue, TimeLong.Seconds(t.GetSeconds()));
                        }
                        else if (value is int intValue)
                        {
                            keyAdded = ConstKeyReducer.AddKeyWithTest(
                                fCurve as Entities.Animation.AnimXCurves.FloatCurve, intValue, TimeLong.Seconds(t.GetSeconds()));
                        }
                        else if (value is bool boolValue)
                        {
                            keyAdded = ConstKeyReducer.AddKeyWithTest(
                                fCurve as Entities.Animation.AnimXCurves.FloatCurve, boolValue ? 1f : 0f, TimeLong.Seconds(t.GetSeconds()));
                        }
                        else if (value is Enum enumValue)
                        {
                            var fVal = Convert.ToSingle(enumValue);
                            keyAdded = ConstKeyReducer.AddKeyWithTest(
                                fCurve as Entities.Animation.AnimXCurves.FloatCurve, fVal, TimeLong.Seconds(t.GetSeconds()));
                        }
                        else
                            throw new NotSupportedException($"Unsupported value type: '{value}:{value?.GetType().ToString() ?? "<NULL>"}'");

                        // Only keys the reducer actually inserted are counted.
                        if (keyAdded) keyBacked++;
                    }
                }
            }

            // Push the data back to the character clip
            if (writeIntoCharacterClip != null)
            {
                // When bakeIntoNewLayer is set, the search is skipped, so the layer is always
                // added to the clip.
                bool isJustCreated = true;
                if (!bakeIntoNewLayer)
                {
                    foreach (var l in writeIntoCharacterClip.GetLayers())
                    {
                        // Matches only if the layer found earlier is already in the clip; a newly
                        // created layer fails this test and is added below.
                        if (l.mainTarget?.component == targetAnimatable && l == mainLayer)
                        {
                            isJustCreated = false; break;
                        }
                    }
                }

                // Add to clip
                if (isJustCreated)
                {
                    addedLayer = writeIntoCharacterClip.AddTimeActionLayerWithTarget(mainAction, targetAnimatable);
                }

                // Set main target
                previousMainTarget = writeIntoCharacterClip.mainTarget.component;
                previousActiveClip = world.activeClip;
                writeIntoCharacterClip.mainTarget.component = targetAnimatable;

                // Set as active
                if (writeIntoCharacterClip is AnimationClip animClip)
                {
                    world.SetActiveClip(animClip);
                }
            }
            else
            {
                CharacterClip characterClip = new CharacterClip();
                characterClip.name = clipName + " " + (numClipWithSameTargetFound + 1);
                characterClip.AddTimeActionLayerWithTarget(mainAction, targetAnimatable);
                characterClip.mainTarget.component = targetAnimatable;
                // Sizes the new clip's play range to the span covered by its layers, which is the
                // baked range.
                characterClip.SetPlayRangeToLayersRange();

                _logger.Information($"new character clip {characterClip.name} created");
                bakedClip = characterClip;
                // Lets the world register the new clip; the clip is also kept in bakedClip.
                world.OnNewClipBaked(characterClip);
            }

            // Performance measurement
            sw.Stop();
            _logger.Information($"Baking {curveBacked} curves and {keyBacked} keys done in {sw.ElapsedMilliseconds} ms");

            return false;
        }
    }
}
