using EntitiesUserFunctions.Commands.Helper;
using Entities.Animation;
using System.Collections.Generic;
using Entities.Animation.Layers;

namespace EntitiesUserFunctions.Commands
	{
	/// <summary>
	/// Removes a layer and puts it back at the same index on undo.
	/// </summary>
	public class RemoveLayerCommand : ICommand
		{
		private readonly BaseClip _clip;
		private readonly BaseLayer _layer;

		private int _layerIndex;

		private string _doPath;
		private string _undoPath;
		private object[] _doValues;
		private object[] _undoValues;

		/// <summary>
		/// Gets the do path.
		/// </summary>
		public string doPath => _doPath;

		/// <summary>
		/// Gets the undo path.
		/// </summary>
		public string undoPath => _undoPath;

		/// <summary>
		/// Gets the do values.
		/// </summary>
		public object[] doValues => _doValues;

		/// <summary>
		/// Gets the undo values.
		/// </summary>
		public object[] undoValues => _undoValues;


		/// <summary>
		/// Initializes a new instance of the <see cref="RemoveLayerCommand"/> class.
		/// </summary>
		/// <param name="clip">The clip.</param>
		/// <param name="layer">The layer.</param>
		/// <exception cref="System.ArgumentNullException">clip</exception>
		public RemoveLayerCommand(BaseClip clip, BaseLayer layer)
			{
			_clip = clip ?? throw new System.ArgumentNullException("clip");
			_layer = layer ?? throw new System.ArgumentNullException("layer");
			}


		/// <summary>
		/// Performs the remove layer action.
		/// </summary>
		/// <returns></returns>
		public bool Do()
			{
			// The index is recorded on each Do, so redo and undo agree with the most recent
			// removal.
			_layerIndex = _clip.GetLayers().IndexOf(_layer);
			// The upper bound cannot be reached by an IndexOf result, so only a missing layer
			// fails here.
			if (_layerIndex < 0 || _layerIndex >= _clip.GetLayers().Count)
				return false;

			List<object> cmds = new List<object>();
			_clip.Remove(_layer, cmds);
			return cmds.CommitBundledCommands(out _doPath, out _doValues);
			}


		/// <summary>
		/// Performs the remove layer action.
		/// </summary>
		/// <returns></returns>
		public bool Redo() => Do();

		/// <summary>
		/// Performs the add layer action.
		/// </summary>
		/// <returns></returns>
		public bool Undo()
			{
			// An index equal to Count is allowed, since inserting there appends to the end.
			if (_layerIndex > _clip.GetLayers().Count)
				return false;

			List<object> cmds = new List<object>();
			_clip.InsertLayer(_layerIndex, _layer, cmds);
			return cmds.CommitBundledCommands(out _undoPath, out _undoValues);
			}
		}
	}
