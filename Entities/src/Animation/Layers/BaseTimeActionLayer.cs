using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.Constraints;
using Entities.Animation.Layers.Private;
using Entities.Animation.TimeTransform;
using Entities.Helper;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Layers
{
    /// <summary>
    /// Base for layers that drive a TimeAction, mapping timeline (clip) time into action time
    /// through timeTransform before playing curves, constraints and simulations.
    /// </summary>
    [MessagePackObject]
    public abstract class BaseTimeActionLayer: BaseLayer
    {
        /// <summary>
        /// When true, curve passes run sequentially on the calling thread instead of through
        /// Parallel.ForEach; the setter is private, so only this class can switch it.
        /// </summary>
        [IgnoreMember]
        public static bool FORCE_SINGLE_THREAD { get; private set; } = false;

        [IgnoreMember] public abstract TimeAction typedAction { get; }

        /// <summary>
        /// Copies values into the existing transform instead of replacing the instance, so the
        /// object held in timeTransform stays the same.
        /// </summary>
        public void CopyTimeTransformFrom(BaseTimeTransform newTimeTransform)
        {
            timeTransform.CopyFrom(newTimeTransform);
        }
        
        
        /// <summary>
        /// Defaults to an ActionTimeTransform; the GetTimeTransformStartEnd overloads return false
        /// for any other transform type.
        /// </summary>
        [Key("timetransform")]
        [ExposedProperty("Time Transform", customSetter = "CopyTimeTransformFrom")]
        public BaseTimeTransform timeTransform { get; set; } = new ActionTimeTransform();

        public BaseTimeActionLayer() { }


        /// <summary>
        /// Maps to TimeTransformable timeRange property. Face camera in clip space, 0 = range start time, Duration = range end time
        /// </summary>
        public bool GetTimeTransformStartEnd(ref Time start, ref Time end)
        {
            if (timeTransform is ActionTimeTransform actionTimeTransform)
            {
                // A duration within 1 ms of zero counts as unset, so the action's own data range
                // is used instead of the transform's start and end.
                if (Math.Abs(actionTimeTransform.duration.GetSecondsDouble()) > 0.001)
                {
                    start.SetTicks(actionTimeTransform.actionStart.GetTicks());
                    end.SetTicks(actionTimeTransform.actionEnd.GetTicks());
                    return true;
                }

                // Only reached when the transform duration is effectively zero; returns false if
                // the action is not a TimeAction.
                if (action is TimeAction timeAction)
                {
                    start.SetTicks(timeAction.dataRange.GetStart().GetTicks());
                    end.SetTicks(timeAction.dataRange.GetEnd().GetTicks());
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps to TimeTransformable timeRange property. Face camera in clip space, 0 = range start time, Duration = range end time
        /// </summary>
        public bool GetTimeTransformStartEnd(ref TimeLong start, ref TimeLong end)
        {
            if (timeTransform is ActionTimeTransform actionTimeTransform)
            {

                if (Math.Abs(actionTimeTransform.duration.GetSecondsDouble()) > 0.001)
                {
                    start.SetTicks(actionTimeTransform.actionStart.GetTicks());
                    end.SetTicks(actionTimeTransform.actionEnd.GetTicks());
                    return true;
                }

                if (action is TimeAction timeAction)
                {
                    start.SetTicks(timeAction.dataRange.GetStart().GetTicks());
                    end.SetTicks(timeAction.dataRange.GetEnd().GetTicks());
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Maps to TimeTransformable timeRange property. Face camera in clip space, 0 = range start time, Duration = range end time
        /// </summary>
        public bool GetTimeTransformStartEnd(ref ITimeRange output)
        {
            if (timeTransform is ActionTimeTransform actionTimeTransform)
            {
                if (Math.Abs(actionTimeTransform.duration.GetSecondsDouble()) > 0.001)
                {
                    // Unlike the tick overloads, this writes the transform's time values directly
                    // rather than copying ticks.
                    output.SetStart(actionTimeTransform.actionStart);
                    output.SetEnd(actionTimeTransform.actionEnd);
                    return true;
                }
                if (action is TimeAction timeAction)
                {
                    output.CopyFrom(timeAction.dataRange);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Maps to Layer range property. Face horizon in clip space. For starts, 0 = range start time and for ends Duration = range end time.
        /// </summary>
        public bool GetRangeStartEnd(ref Time start, ref Time end)
        {
            bool success = false;
            // A negative duration means the range is stored reversed; the next branch swaps the
            // ends so start is never after end.
            if (range.duration.GetSeconds() > 0)
            {
                start.SetTicks(range.GetStart().GetTicks());
                end.SetTicks(range.GetEnd().GetTicks());
                success = true;
            }
            else if (range.duration.GetSeconds() < 0)
            {
                start.SetTicks(range.GetEnd().GetTicks());
                end.SetTicks(range.GetStart().GetTicks());
                success = true;
            }
            else if (action is TimeAction timeAction)
            {
                ITimeRange actionRange = timeAction.dataRange;
                // Goes through seconds, so the result carries Time precision rather than tick
                // precision.
                ToClipTime(new Time(actionRange.GetStart().GetSeconds()), out start);
                ToClipTime(new Time(actionRange.GetEnd().GetSeconds()), out end);
                success = true;
            }
            return success;
        }
        /// <summary>
        /// Maps to Layer range property. Face horizon in clip space. For starts, 0 = range start time and for ends Duration = range end time.
        /// </summary>
        public bool GetRangeStartEnd(ref TimeLong start, ref TimeLong end)
        {
            bool success = false;
            if (range.duration > TimeLong.zero)
            {
                start.SetTicks(range.GetStart().GetTicks());
                end.SetTicks(range.GetEnd().GetTicks());
                success = true;
            }
            else if (range.duration < TimeLong.zero)
            {
                start.SetTicks(range.GetEnd().GetTicks());
                end.SetTicks(range.GetStart().GetTicks());
                success = true;
            }
            else if (action is TimeAction timeAction)
            {
                TimeRangeLong actionRange = timeAction.dataRange;//if action has no length, use that
                ToClipTime(actionRange.GetStart(), out start);
                ToClipTime(actionRange.GetEnd(), out end);
                success = true;
            }
            return success;
        }
        /// <summary>
        /// Maps to Layer range property. Face horizon in clip space. For starts, 0 = range start time and for ends Duration = range end time.
        /// </summary>
        public bool GetRangeStartEnd(ref TimeRange output)
        {
            bool success = false;
            if (range.duration > TimeLong.zero)
            {
                output.SetStart(range.GetStart().GetSeconds());
                output.SetEnd(range.GetEnd().GetSeconds());
                success = true;
            }
            else if (range.duration < TimeLong.zero)
            {
                output.SetStart(range.GetEnd().GetSeconds());
                output.SetEnd(range.GetStart().GetSeconds());
                success = true;
            }
            else if (action is TimeAction timeAction)
            {
                output.CopyFrom(timeAction.dataRange);//if action has no length, use that
                ToClipTime(ref output);
                success = true;
            }
            return success;
        }
        /// <summary>
        /// Maps to Layer range property. Face horizon in clip space. For starts, 0 = range start time and for ends Duration = range end time.
        /// </summary>
        public bool GetRangeStartEnd(ref TimeRangeLong output)
        {
            bool success = false;
            if (range.duration > TimeLong.zero)
            {
                output.SetStart(range.GetStart());
                output.SetEnd(range.GetEnd());
                success = true;
            }
            else if (range.duration < TimeLong.zero)
            {
                output.SetStart(range.GetEnd());
                output.SetEnd(range.GetStart());
                success = true;
            }
            else if (action is TimeAction timeAction)
            {
                output.CopyFrom(timeAction.dataRange);//if action has no length, use that
                ToClipTime(ref output);
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Gets absolute time range of layer including any transforms associated. Called before GetStartEnd() so we know time transform data is included.
        /// </summary>
        public void GetUntrimmedRangeStartEnd(ref TimeLong start, ref TimeLong end)
        {
            TimeLong start2 = TimeLong.zero;
            TimeLong end2 = TimeLong.zero;
            TimeLong startTimeTransform = TimeLong.zero;
            TimeLong endTimeTransform = TimeLong.zero;

            // The return value is ignored; on failure start2 and end2 keep their zero values.
            GetRangeStartEnd(ref start2, ref end2);
            if (!GetTimeTransformStartEnd(ref startTimeTransform, ref endTimeTransform))
            {
                start = start2;
                end = end2;
                return;
            }

            // If the action is not a TimeAction, start and end are left unchanged.
            if (action is TimeAction timeAction)
            {
                TimeRangeLong actionRange = timeAction.dataRange;
                // Example: range 10..20, transform start 2, transform end 5, action data end 8
                // gives start 8 and end 23.
                start = (start2 - startTimeTransform);
                end = (end2 + actionRange.end - endTimeTransform);
            }
        }

        /// <summary>
        /// Gets absolute time range of layer including any transforms associated. Called before GetStartEnd() so we know time transform data is included.
        /// </summary>
        public void GetUntrimmedRangeStartEnd(ref Time start, ref Time end)
        {
            Time start2 = Time.zero;
            Time end2 = Time.zero;
            Time startTimeTransform = Time.zero;
            Time endTimeTransform = Time.zero;

            GetRangeStartEnd(ref start2, ref end2);
            if (!GetTimeTransformStartEnd(ref startTimeTransform, ref endTimeTransform))
            {
                start = start2;
                end = end2;
                return;
            }

            if (action is TimeAction timeAction)
            {
                TimeRangeLong actionRange = timeAction.dataRange;
                start = (start2 - startTimeTransform);
                end = (end2 + new Time(actionRange.end.GetSeconds()) - endTimeTransform);
            }
        }




        /// <summary>
        /// Forwards animatable changes from the referenced action to this layer's key handling.
        /// </summary>
        protected void Action_OnAnimatableAdded(object sender, BaseAnimatableReference e)
        {
            OnAnimatableReferenceKeyAdded(e);
        }

        protected void Action_OnAnimatableRemoved(object sender, BaseAnimatableReference e)
        {
            OnAnimatableReferenceKeyRemoved(e);
        }


        public bool ToActionTime(Time cliptime, out Time actiontime)
        {
            // Returns false and zero action time outside the layer, so callers can skip evaluation
            // there.
            if (InsideLayer(cliptime))
            {
                actiontime = ToActionTime(cliptime);
                return true;
            }
            else
            {
                actiontime = Time.zero;
                return false;
            }
        }

        public bool ToActionTime(TimeLong cliptime, out TimeLong actiontime)
        {
            if (InsideLayer(cliptime))
            {
                actiontime = ToActionTime(cliptime);
                return true;
            }
            else
            {
                actiontime = TimeLong.zero;
                return false;
            }
        }

        public bool ToActionTime(ref TimeRange output)
        {
            bool success = false;
            // Only the layer's own range start and end are tested, not the times in output, so an
            // end inside the layer still converts output.end when the start is outside.
            if (InsideLayer(range.GetStart()))
            {
                output.SetStart(ToActionTime(output.start));
                success = true;
            }

            if (InsideLayer(range.GetEnd()))
            {
                output.SetEnd(ToActionTime(output.end));
                success = true;
            }

            return success;
        }

        public bool ToActionTime(ref TimeRangeLong output)
        {
            bool success = false;
            if (InsideLayer(range.GetStart()))
            {
                output.SetStart(ToActionTime(output.start));
                success = true;
            }
            if (InsideLayer(range.GetEnd()))
            {
                output.SetEnd(ToActionTime(output.end));
                success = true;
            }
            return success;
        }

        /// <summary>
        /// This maps a time in clip space to action space. 0 clip time is start time of action. <b>Use 'ToActionTime(time cliptime, out time actiontime)' for safety (it checks for time outside layer)</b>
        /// </summary>
        public Time ToActionTime(Time cliptime)
        {
            // Clip time is offset by the range start before remapping, so clip time equal to the
            // range start maps to action time 0 through the transform.
            return timeTransform.RemapTimeToAction(cliptime - range.GetStart().GetSeconds());
        }

        /// <summary>
        /// This maps a time in clip space to action space. 0 clip time is start time of action. <b>Use 'ToActionTime(time cliptime, out time actiontime)' for safety (it checks for time outside layer)</b>
        /// </summary>
        public TimeLong ToActionTime(TimeLong cliptime)
        {
            return timeTransform.RemapTimeToAction(cliptime - range.GetStart().GetTicks());
        }

        internal bool InsideLayer(Time cliptime)
        {
            // A zero-length range or holdLastFrame makes the layer open-ended after its start;
            // times before the start are always outside.
            return cliptime >= range.GetStart().GetSeconds() && (range.IsZeroLength() || cliptime <= range.GetEnd().GetSeconds() || holdLastFrame);
        }

        internal bool InsideLayer(TimeLong cliptime)
        {
            return cliptime >= range.GetStart() && (range.IsZeroLength() || cliptime <= range.GetEnd() || holdLastFrame);
        }

        /// <summary>
        /// This maps a time in action space to layer/clip space.
        /// </summary>
        /// <param name="actionTime">0 = action start</param>
        /// <param name="clipTime">0 = clip start (not 0 = action start)</param>
        public void ToClipTime(Time actionTime, out Time clipTime)
        {
            // Inverse of ToActionTime: remap first, then add the range start back.
            clipTime = timeTransform.RemapTimeToLayer(actionTime) + range.GetStart().GetSeconds();
        }
        /// <summary>
        /// This maps a time in action space to layer/clip space.
        /// </summary>
        /// <param name="actionTime">0 = action start</param>
        /// <param name="clipTime">0 = clip start (not 0 = action start)</param>
        public void ToClipTime(TimeLong actionTime, out TimeLong clipTime)
        {
            clipTime = timeTransform.RemapTimeToLayer(actionTime) + range.GetStart().GetTicks();
        }
        /// <summary>
        /// This remaps an action time range into layer/clip space
        /// </summary>
        /// <param name="actionRange">0 = action start</param>
        public void ToClipTime(ref TimeRange actionRange)
        {
            actionRange.SetStart(timeTransform.RemapTimeToLayer(actionRange.start) + range.GetStart().GetSeconds());
            actionRange.SetEnd(timeTransform.RemapTimeToLayer(actionRange.end) + range.GetStart().GetSeconds());
        }
        /// <summary>
        /// This remaps an action time range into layer/clip space
        /// </summary>
        /// <param name="actionRange">0 = action start</param>
        public void ToClipTime(ref TimeRangeLong actionRange)
        {
            actionRange.SetStart(timeTransform.RemapTimeToLayer(actionRange.start) + range.GetStart());
            actionRange.SetEnd(timeTransform.RemapTimeToLayer(actionRange.end) + range.GetStart());
        }


        /// <summary>
        /// A Non-processed animation pass.
        /// </summary>
        internal override void PlayAnimationPass(
            TimeLong clipTime,
            ReadOnlySpan<BaseAnimatableReference> animatables,
            bool inClipSpace = true,
            bool forcePlay = false)
        {
            // Without an action nothing is played; forcePlay bypasses only the active check, not
            // this one.
            if (typedAction == null)
                return;
            if (!forcePlay)
                if (!isLayerActive)
                    return;

            //override cases
            if (PlayDirectDataAssignmentIfAvailable(clipTime, animatables)) return;

            Time actionTimeSingle;

            //animate curves pass
            {
                TimeLong actionTime = clipTime;
                // With inClipSpace false, clipTime is already treated as action time and is not
                // bounds-checked.
                if (inClipSpace && !ToActionTime(clipTime, out actionTime))
                    return;
                actionTimeSingle = new Time(actionTime.GetSeconds());
                // A missing blend curve gives a weight of 0 for Additive and Blend; Replace
                // ignores the weight.
                float blendEvaluationValue = Convert.ToSingle(blend?.Evaluate(actionTime) ?? 0f);
                
                var BlendMethod = Entities.Animation.Layers.BlendMethod.Get(blendMode, blendEvaluationValue);

                // Curve passes may run concurrently per animatable, so PlayCurvesPass must not
                // share mutable state across animatables.
                if (FORCE_SINGLE_THREAD)
                    foreach (var anim in animatables)
                        typedAction.PlayCurvesPass(actionTimeSingle, BlendMethod, anim);
                else
                    Parallel.ForEach<BaseAnimatableReference>(animatables.ToArray(), a => typedAction.PlayCurvesPass(actionTimeSingle, BlendMethod, a));

                //animate constraints pass
                typedAction.PlayConstraintsPass(animatables, actionTimeSingle, BlendMethod, true);
            }
        }

        internal override void PlaySimulationsPass(TimeLong clipTime, ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            if (!isLayerActive)
                return;
            if (typedAction is ISimulationAction simulationAction)
                if (ToActionTime(clipTime, out TimeLong actionTime))
                {
                    // Simulations step with a fixed 0.01 time step regardless of frame rate.
                    simulationAction.PlaySimulations(animatables, actionTime, new TimeLong(0.01), false);
                }
        }

        internal override void PlayConstraints(
            TimeLong clipTime,
            ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            if (!isLayerActive)
                return;
            if (typedAction == null)
                return;
            if (ToActionTime(clipTime, out TimeLong actionTime))
            {
                Time actionTimeSingle = new Time(actionTime.GetSeconds());

                float blendEvaluationValue = (float)(blend?.Evaluate(actionTime) ?? 0f);
                var BlendMethod = Entities.Animation.Layers.BlendMethod.Get(blendMode, blendEvaluationValue);
                // Passes false where the animation pass passes true, so this constraint pass is
                // marked separately from the one after curves.
                typedAction.PlayConstraintsPass(animatables, actionTimeSingle, BlendMethod, false);
            }
        }

        internal override void ResetDriversAndConstraints(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            if (!isLayerActive)
                return;
            if (typedAction == null)
                return;


            //disable constraints on the action itself to properly process input data
            foreach (TimeConstraintContainer container in typedAction.constraints.containers)
            {
                // Null containers are skipped rather than treated as an error.
                if (container == null)
                    continue;
                container.constraint?.DeExecute(animatables);
            }

            foreach (var anim in animatables)
            {
                typedAction.ResetClipPass(anim);
            }
        }
    }
}
