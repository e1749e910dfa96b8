using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Layers;
using Entities.Components.Animation;
using EntityMathematics;

namespace EntitiesUserFunctions.Commands
	{

    /// <summary>
    /// Moves a layer within a clip by index or one step up or down. Changes go through with null
    /// command lists, so no paths or values are recorded.
    /// </summary>
    public class MoveLayerCommand : ICommand
		{
		private BaseClip take;
		private BaseLayer layer;
		private int toindex;
		private MoveLayerMode moveLayerMode;

		private int oldIndex;
		private int newIndex;

		public string doPath { get; }

		public string undoPath { get; }

		public object[] doValues { get; }

		public object[] undoValues { get; }

		public MoveLayerCommand(BaseClip take, BaseLayer layer, int toIndex, MoveLayerMode moveMode = MoveLayerMode.MOVE_TO_INDEX)
			{
			this.take = take;
			this.layer = layer;
			this.toindex = toIndex;
			this.moveLayerMode = moveMode;
			}

		/// <summary>
		/// Move a selected Layer to a different place 
		/// </summary>
		/// <returns></returns>
		public bool Do()
			{

			if (take == null || layer == null)
				return false;

		    // IndexOf gives -1 when the layer is not in the clip; MOVE_UP then moves it to index
		    // 0.
		    oldIndex = take.GetLayers().IndexOf(layer);
            switch (moveLayerMode)
            {
				case MoveLayerMode.MOVE_TO_INDEX:
					// The target is clamped to valid indices, e.g. with 4 layers, a request for 9
					// becomes 3.
					newIndex = Mathf.Clamp(toindex, 0, take.GetLayers().Count - 1);
					break;
				case MoveLayerMode.MOVE_UP:
					newIndex = Mathf.Clamp(oldIndex + 1, 0, take.GetLayers().Count - 1);
					break;
				case MoveLayerMode.MOVE_DOWN:
					newIndex = Mathf.Clamp(oldIndex - 1, 0, take.GetLayers().Count - 1);
					break;
            }
			// The layer is removed before inserting, so the clamped index refers to the list
			// without it.
			take.Remove(layer, null);
			take.InsertLayer(newIndex, layer, null);
				
			// Returns false even when the move happens.
			return false;
		}


		// Redo

		public bool Redo()
			{
			if (take == null || layer == null)
				return false;

			// Uses the index worked out by the last Do, which assumes the layer list is as Do left
			// it.
			take.Remove(layer, null);
			take.InsertLayer(newIndex, layer, null);

			return false;
			}


		public bool Undo()
			{
			if (take == null || layer == null)
				return false;

			// Undo
			take.Remove(layer, null);
			take.InsertLayer(oldIndex, layer, null);
			
			return false;
			}


		}


	}
