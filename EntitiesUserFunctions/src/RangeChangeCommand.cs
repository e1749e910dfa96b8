/*
 * Changes one layer's time range within a clip and restores it. The range is addressed by a
 * clip-relative property path built from the layer's position in clip.GetLayers() at construction.
 * Do clones the range before and after CopyRangeFrom into undoValues and doValues, Redo reruns Do,
 * and Undo copies the first clone back. Each step raises a change request on the layer.
 */
using System;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using Entities.ExposedDetails;
using Entities.Helper;
using EntityTypes;

namespace EntitiesUserFunctions.Commands {
	public class RangeChangeCommand : ICommand {
		private readonly BaseLayer _layer;
		private readonly TimeRangeLong _range;

		public RangeChangeCommand(AnimationClip clip, BaseLayer layer, TimeRangeLong newRange) {
			_layer = layer;
			_range = new TimeRangeLong(newRange);
			var layerIndex = clip.GetLayers().IndexOf(layer);
			doPath = undoPath = ExposedPropertyFactory.BuildUniquePropertyTargetPath(clip, "layers", layerIndex, "range");
		}

		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; set; }
		public object[] undoValues { get; set; }

		public bool Do() {
			// Cloned before the change so the later CopyRangeFrom cannot alter the saved value.
			undoValues = new object[] { _layer.range.Clone() };
			_layer.CopyRangeFrom(_range);
			doValues = new object[] { _layer.range.Clone() };
			_layer.RaiseChangeRequested();
			return true;
		}

		public bool Redo() {
			return Do();
		}

		public bool Undo() {
			_layer.CopyRangeFrom((TimeRangeLong)undoValues[0]);
			_layer.RaiseChangeRequested();
			return true;
		}
	}
}
