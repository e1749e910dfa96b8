/*
 * Stretches a layer in time to a new range as an undoable command, by scaling its action time
 * transform's speed and then copying in the range. Paths come from
 * TrimLayerCommand.RangeAndTimeTransformPathsForLayer. Do and Undo each record path/value pairs
 * for the time transform and the range. Undo restores the range and transform saved by Do.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using Entities;
using EntityMathematics;
using Entities.Animation;
using System.Numerics;
using EntityTypes;
using Entities.Animation.Layers;
using Entities.Persistence;
using Entities.Animation.TimeTransform;
using Entities.Helper;
using Entities.Connection;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Animation;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    public class TimeStretchLayerCommand : ICommand
    {
        readonly World world;
        readonly AnimationClip clip;
        readonly TimeRangeLong range;
		readonly BaseTimeActionLayer layer;
        TimeRangeLong oldRange;
        BaseTimeTransform oldTrimmedTimeTransform;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";

        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public TimeStretchLayerCommand(World world, AnimationClip clip, BaseTimeActionLayer layer, TimeRangeLong range)
        {
            this.layer = layer;
            this.layer = layer;
            this.clip = clip;
            this.world = world;
            this.range = range;
        }

        public bool Do()
        {
            var constructionList = new List<object>();
            TrimLayerCommand.RangeAndTimeTransformPathsForLayer(world, clip, layer, out var rangePath, out var timetransformPath);

            // The factor is old duration over new duration, read before the range is replaced. A
            // layer spanning 2 s stretched to 4 s gives 2 / 4 = 0.5, so a speed of 1 becomes 0.5.
            // A new range of 0.0001 s or less keeps the factor at 1.
            float factor = range.nonNegativeDuration.GetSeconds() > 0.0001f ? layer.range.duration.GetSeconds() / range.duration.GetSeconds() : 1;
            if (layer.timeTransform is ActionTimeTransform data)
            {
                var factorized = new ActionTimeTransform { actionStart = data.actionStart, actionEnd = data.actionEnd, speed = data.speed * factor, loop = data.loop };
                // The transform from before the stretch is cloned so Undo can restore it.
                oldTrimmedTimeTransform = layer.timeTransform.Clone() as BaseTimeTransform;
                layer.CopyTimeTransformFrom(factorized);
                constructionList.Add(timetransformPath);
                constructionList.Add(new object[] { layer.timeTransform.Clone() });
            }
            else
            {
                // Only ActionTimeTransform can be stretched; other types throw before the range is
                // touched.
                throw new Exception($"Layer {layer.FriendlyName} using unsupported TimeTransform for Time stretch " );
            }

            oldRange = new TimeRangeLong(layer.range);
            layer.CopyRangeFrom(range);
            constructionList.Add(rangePath);
            constructionList.Add(new[] { layer.range.Clone() });
            // doValues holds path and value-array pairs: the time transform first, then the range.
            doValues = constructionList.ToArray();

            return true;
        }

        /// <summary>
        /// Redo recomputes from the layer's current range, which after Undo is the saved old range,
        /// so the same factor results.
        /// </summary>
        public bool Redo() => Do();

        public bool Undo()
        {
            var constructionList = new List<object>();
            TrimLayerCommand.RangeAndTimeTransformPathsForLayer(world, clip, layer, out var rangePath, out var timetransformPath);

            layer.CopyRangeFrom(oldRange);
            constructionList.Add(rangePath);
            constructionList.Add(new[] { layer.range.Clone() });

            layer.CopyTimeTransformFrom(oldTrimmedTimeTransform);
            constructionList.Add(timetransformPath);
            constructionList.Add(new object[] { layer.timeTransform.Clone() });

            undoValues = constructionList.ToArray();

            return true;
        }
    }

}
