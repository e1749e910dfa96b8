/*
 * Pairs a Newton component with one smartglove component through the World as an undoable command.
 * Do pairs through a single call, but Undo must pick the left or right unpair method because the
 * World has one per hand. Both keep the reported value lists as payloads under the shared
 * multiple-properties path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.LiveInputPairing {
    public class PairNewtonWithSmartglovesCommand : IPairInputDeviceCommand {
        private readonly NewtonComponent _newtonComponent;
        private readonly SmartglovesComponent _smartgloveComponent;
        private readonly World _world;
        
        public string doPath => "MultiplePropertiesPrefix"; // is allways "Multiple..." because we cant be sure what the SmartgroveComponents are
        public string undoPath => "MultiplePropertiesPrefix";

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }
        /// <summary>
        /// Exposes the glove as the command's live input component for IPairInputDeviceCommand.
        /// </summary>
        public BaseLiveInputComponent LiveInputComponent => _smartgloveComponent;

        public PairNewtonWithSmartglovesCommand(World world, NewtonComponent newton,
                                                SmartglovesComponent smartgloves) {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newton ?? throw new ArgumentNullException(nameof(newton));
            _smartgloveComponent = smartgloves ?? throw new ArgumentNullException(nameof(smartgloves));
        }

        /// <summary>
        /// Returns false and keeps the earlier doValues if the World refuses the pairing.
        /// </summary>
        public bool Do() {
            if (!_world.PairNewtonWithSmartglove(_newtonComponent, _smartgloveComponent, out List<object> values)) return false;
            doValues = values.ToArray();
            return true;
        }

        public bool Redo() {
            return Do();
        }

        public bool Undo()
        {
            // IsRight selects the hand: a right glove goes through UnpairNewtonFromRightSmartglove
            // and any other through the left variant; a failed unpair leaves undoValues unchanged.
            if (_smartgloveComponent.IsRight) {
                if (!_world.UnpairNewtonFromRightSmartglove(_newtonComponent, out List<object> values)) return false;
                undoValues = values.ToArray();
                return true;
            }

            if (!_world.UnpairNewtonFromLeftSmartglove(_newtonComponent, out List<object> newValues)) return false;
            undoValues = newValues.ToArray();
            return true;
        }
    }
}
