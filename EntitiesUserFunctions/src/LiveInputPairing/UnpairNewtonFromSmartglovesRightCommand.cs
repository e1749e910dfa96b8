/*
 * Removes the right-hand smartglove pairing from a Newton component, mirroring the left-hand
 * command with the right lookup and the right unpair method. The glove found before unpairing is
 * saved together with the reported values only when both steps succeed. Undo pairs it back through
 * PairNewtonWithSmartglove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using IWorld = Entities.Persistence.IWorld;

namespace EntitiesUserFunctions.Commands.LiveInputPairing
{
	public class UnpairNewtonFromSmartglovesRightCommand : ICommand
	{
		private readonly NewtonComponent _newtonComponent;
		private readonly World _world;
		
		/// <summary>
		/// Null until a Do succeeds, so Undo returns false before that.
		/// </summary>
		private SmartglovesComponent _previouslyPairedSmartglovesComponent;

		public string doPath => "MultiplePropertiesPrefix";
		public string undoPath => "MultiplePropertiesPrefix";
		public object[] doValues { get; set;}
		public object[] undoValues { get; set;}

		public UnpairNewtonFromSmartglovesRightCommand( World world, NewtonComponent newton ) {
			_world = world ?? throw new ArgumentNullException( nameof(world) );
			_newtonComponent = newton ?? throw new ArgumentNullException( nameof(newton) );
		}

		public bool Do()
		{
			if( !_newtonComponent.TryGetPairedSmartgloveRight( out IWorld.PairedSensorhubDevice<SmartglovesComponent> pairedSmartgloves,
			                                                   false ) )
				return false;

			//Unpair
			if (!_world.UnpairNewtonFromRightSmartglove(_newtonComponent, out List<object> values)) return false;
			
			_previouslyPairedSmartglovesComponent = pairedSmartgloves.device;
			doValues = values.ToArray();
			return true;
		}

		/// <summary>
		/// Redo repeats the lookup and fails once no right glove is paired.
		/// </summary>
		public bool Redo() { return Do(); }

		/// <summary>
		/// Reports failure without touching undoValues when there is no saved glove or the World
		/// refuses the pairing.
		/// </summary>
		public bool Undo()
		{
			if (_previouslyPairedSmartglovesComponent == null ||
			    !_world.PairNewtonWithSmartglove(_newtonComponent, _previouslyPairedSmartglovesComponent, out List<object> values))
				return false;
			
			undoValues = values.ToArray();
			return true;
		}
	}
}
