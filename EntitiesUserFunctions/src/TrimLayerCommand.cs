/*
 * Trims a layer to a new range as an undoable command. The layer's ActionTimeTransform is
 * regenerated for the trimmed span and the range is replaced, with path/value pairs recorded for
 * both. RangeAndTimeTransformPathsForLayer is shared with TimeStretchLayerCommand. Undo restores
 * the range and transform saved by Do, and both raise a change request on the layer.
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
    public class TrimLayerCommand : ICommand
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

        public TrimLayerCommand(World world, AnimationClip clip, BaseTimeActionLayer layer, TimeRangeLong range)
        {
            this.layer = layer;
            this.clip = clip;
            this.world = world;
            this.range = range;
        }

        public static bool RangeAndTimeTransformPathsForLayer(World world, AnimationClip clip, BaseTimeActionLayer layer, out string rangePath, out string timetransformPath)
        {
            // Both paths embed the layer's position in the clip's layer list. This method always
            // returns true.
            int layerIndex = clip.GetLayers().IndexOf(layer);
            rangePath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers", layerIndex, "range");
            timetransformPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers", layerIndex, "timeTransform");

            return true;
        }

        public bool Do()
        {
            var constructionList = new List<object>();
            RangeAndTimeTransformPathsForLayer(world, clip, layer, out var rangePath, out var timetransformPath);
            
            if(layer.timeTransform is ActionTimeTransform data)
            {
                oldTrimmedTimeTransform = layer.timeTransform.Clone() as BaseTimeTransform;
                // The requested range is cloned before being passed by ref to ToActionTime, so the
                // command's own range stays as given for the CopyRangeFrom below.
                var trimmedLocalTime = range.Clone();
                // This runs while the layer still has its old transform and range.
                layer.ToActionTime(ref trimmedLocalTime);
                var trimmedNew = data.GenerateNewTrimmed(trimmedLocalTime);
                layer.CopyTimeTransformFrom(trimmedNew);
                constructionList.Add(timetransformPath);
                constructionList.Add(new object[] { trimmedNew.Clone() });
            }
            else
            {
                // Other transform types throw before anything is changed.
                throw new Exception("Layer " + layer.FriendlyName + " using unsupported TimeTransform for trim");
            }

            oldRange = new TimeRangeLong(layer.range);
            layer.CopyRangeFrom(range);
            constructionList.Add(rangePath);
            constructionList.Add(new[] { layer.range.Clone() });
            // Values alternate path and value array: the time transform, then the range. Undo
            // records them in the reverse order.
            doValues = constructionList.ToArray();
            layer.RaiseChangeRequested();
            return true;
        }
        
        public bool Redo()
        {
            // Redo repeats the whole trim, saving the current transform and range again.
            return Do();
        }

        public bool Undo()
        {
            var constructionList = new List<object>();
            RangeAndTimeTransformPathsForLayer(world, clip, layer, out var rangePath, out var timetransformPath);

            // The range is restored before the transform, the reverse of Do.
            layer.CopyRangeFrom(oldRange);
            constructionList.Add(rangePath);
            constructionList.Add(new[] { layer.range.Clone() });

            layer.CopyTimeTransformFrom(oldTrimmedTimeTransform);
            constructionList.Add(timetransformPath);
            constructionList.Add(new object[] { layer.timeTransform.Clone() });

            undoValues = constructionList.ToArray();
            layer.RaiseChangeRequested();
            return true;
        }
    }

}
