using System;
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
    /// <summary>
    /// Command for changning the time transform of a actor clip in a time action layer
    /// </summary>
    /// <seealso cref="EntitiesUserFunctions.ICommand" />
    public class TimeTransformChangeCommand : ICommand
    {
        readonly BaseTimeActionLayer layer;
        readonly BaseTimeTransform timeTransform;

        public string doPath { get; }
        public string undoPath { get; }

        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        /// <summary>
        /// Constructor for a time transform command
        /// </summary>
        /// <param name="world">The world where the clip is stored</param>
        /// <param name="clip">Target clip</param>
        /// <param name="layer">Target layer</param>
        /// <param name="newTimeTransform">New time transform which will be copied to the target layer</param>
        public TimeTransformChangeCommand(
            World world,
            AnimationClip clip,
            BaseTimeActionLayer layer,
            BaseTimeTransform newTimeTransform)
        {
            this.layer = layer;
            timeTransform = newTimeTransform;
            // The path is fixed to the layer's index at construction; if the layer list is
            // reordered later, sync targets whatever sits at that index.
            int layerIndex = clip.GetLayers().IndexOf(layer);

            doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip,
                            "layers", layerIndex, "timeTransform");
        }
        
        public bool Do()
        {
            // The old value is captured on every Do, so on Redo it is the value that Undo
            // restored.
            undoValues = new object[] { layer.timeTransform.Clone() }; // Store the old values
            layer.CopyTimeTransformFrom(timeTransform);
            doValues = new object[] { layer.timeTransform.Clone() }; // Store the current values (in case we need to be redone, new values might change)

            return true;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // Undo reads the clone held in undoValues, so it must not run before Do.
            layer.CopyTimeTransformFrom((BaseTimeTransform)undoValues[0]);
            
            return true;
        }
    }

}
