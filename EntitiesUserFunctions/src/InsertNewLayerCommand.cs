using EntitiesUserFunctions.Commands.Helper;
using System;
using System.Collections.Generic;
using Entities.Animation;
using Entities.Components.Animation;
using Entities.Animation.Layers;


namespace EntitiesUserFunctions.Commands
	{
	/// <summary>
	/// Same as CreateLayerCommand, but inserts the layer at a given index instead of appending.
	/// </summary>
	public class InsertNewLayerCommand : ICommand
		{
		private readonly BaseClip _clip;
		private readonly Type _type;
		private readonly AnimatableComponent _mainTarget;
		private readonly string _name;
		private readonly int _index;

		private BaseLayer _layer;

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
		/// Initializes a new instance of the <see cref="InsertNewLayerCommand"/> class.
		/// </summary>
		/// <param name="clip">The clip.</param>
		/// <param name="type">The type.</param>
		/// <param name="name">The name.</param>
		/// <param name="mainTarget">The main target.</param>
		/// <exception cref="System.ArgumentNullException">clip</exception>
		public InsertNewLayerCommand(BaseClip clip, Type type, int index, string name, AnimatableComponent mainTarget)
			{
			_clip = clip ?? throw new ArgumentNullException("clip");
			_type = type;
			_index = index;
			_name = name;
			_mainTarget = mainTarget;
			}


		/// <summary>
		/// Performs the Create Layer.
		/// </summary>
		/// <returns></returns>
		public bool Do()
			{
			if (!_type.IsSubclassOf(typeof(BaseLayer)))
				throw new Exception(string.Format("{0} is not subclass of Baselayer", _type));

			if (_type.Equals(typeof(TimeActionInstanceLayer)))
				{
				// Without a name and target, the layer still uses the given name, which may be
				// null or empty, and no main target is set.
				if (!string.IsNullOrEmpty(_name) && _mainTarget != null)
					{
					_layer = new TimeActionInstanceLayer(_name);
					_layer.SetMainTarget(_mainTarget);
					}
				else
					{
					_layer = new TimeActionInstanceLayer(_name);
					}
				}
			// Default Constructor has calls for the layer name
			else
				{
				_layer = Activator.CreateInstance(_type) as BaseLayer;
				}

			List<object> cmds = new List<object>();
			// InsertLayer decides how an index outside the layer list is handled.
			_clip.InsertLayer(_index, _layer, cmds);
			return cmds.CommitBundledCommands(out _doPath, out _doValues);
			}


		/// <summary>
		/// Performs the add layer action.
		/// </summary>
		/// <returns></returns>
		public bool Redo()
			{
			if (_layer == null)
				return Do();

			List<object> cmds = new List<object>();
			_clip.InsertLayer(_index, _layer, cmds);
			return cmds.CommitBundledCommands(out _doPath, out _doValues);
			}

		/// <summary>
		/// Performs the remove layer action.
		/// </summary>
		/// <returns></returns>
		public bool Undo()
			{
			// Returns false when Do never ran.
			if (_clip != null && _layer != null)
				{
				List<object> cmds = new List<object>();
				_clip.Remove(_layer, cmds);
				return cmds.CommitBundledCommands(out _undoPath, out _undoValues);
				}
			else
				return false;
			}
		}
	}
