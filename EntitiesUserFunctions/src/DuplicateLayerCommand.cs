using EntitiesUserFunctions.Commands.Helper;
using Entities.Animation;
using Entities.Components.Animation;
using Entities.Animation.Layers;
using Serilog;
using Entities.Abstractions.Helper;

namespace EntitiesUserFunctions.Commands
	{
	/// <summary>
	/// Meant to copy a time action layer, its extra targets, range and time transform into the same
	/// clip.
	/// </summary>
	public class DuplicateLayerCommand : ICommand
	{
		private readonly BaseClip _clip;
		private readonly BaseLayer _layer;

		private readonly ILogger _logger;

		/// <summary>
		/// Gets the create command path
		/// </summary>
		public string doPath { get; }

		/// <summary>
		/// Gets the destroy command path
		/// </summary>
		public string undoPath { get; }

		/// <summary>
		/// Values for the create command
		/// </summary>
		public object[] doValues { get; }

		// Values for the destroy command
		public object[] undoValues { get; }

		public DuplicateLayerCommand(BaseClip clip, BaseLayer layer)
		{
			_clip = clip;
			_layer = layer;
			_logger = Logger.GetLogger<DuplicateLayerCommand>();
		}

		public bool Do()
		{
			if (_clip == null || _layer == null)
			{
				_logger.Error("DuplicateLayerCommand with some empty input data");
				return false;
			}
			// A layer without a main target object would throw here instead of returning false.
			if (_layer.action == null || _layer.mainTarget.component == null)
			{
				_logger.Error("DuplicateLayerCommand with empty source layer action or mainTarget");
				return false;
			}
			var baseTimeActionLayer = _layer as BaseTimeActionLayer;
			if (baseTimeActionLayer != null)
			{
				// The new layer gets the source action and main target up front.
				var newLayer = _clip.AddTimeActionLayerWithTarget(baseTimeActionLayer.typedAction,
					baseTimeActionLayer.mainTarget.component);
				// Starts at 1 because entry 0 is taken as the main target already set by the call
				// above.
				for (int i = 1; i < baseTimeActionLayer.animatables.Count; i++)
					newLayer.animatables.Add(new AnimatableReference(baseTimeActionLayer.animatables[i].GetKey(),
						baseTimeActionLayer.animatables[i].target.component));

				newLayer.CopyRangeFrom(new Entities.Helper.TimeRangeLong(_layer.range.start, _layer.range.end));

				// Both casts become null if either transform is not an ActionTimeTransform, and
				// the copy below would then throw.
				var sourceTimeTransform = baseTimeActionLayer.timeTransform as Entities.Animation.TimeTransform.ActionTimeTransform;
				var destinationTimeTransform = newLayer.timeTransform as Entities.Animation.TimeTransform.ActionTimeTransform;
				destinationTimeTransform.actionStart = sourceTimeTransform.actionStart;
				destinationTimeTransform.actionEnd = sourceTimeTransform.actionEnd;
				destinationTimeTransform.loop = sourceTimeTransform.loop;
				destinationTimeTransform.speed = sourceTimeTransform.speed;
			}
			// False is returned even after a copy, and neither Redo nor Undo changes anything.
			return false;
		}

		public bool Redo()
		{
			return false;
		}

		public bool Undo()
		{
			return false;
		}
	}
}
