/*
 * Pairs a Newton component with a body-capture live input component through the World as an
 * undoable command. Do and Undo call the World's pair and unpair methods and keep the value lists
 * those methods report as the payloads, which are sent under the shared multiple-properties path.
 * The constructor rejects null arguments.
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
    public class PairNewtonWithBodyCaptureCommand : IPairInputDeviceCommand {
        private readonly NewtonComponent _newtonComponent;
        private readonly World _world;

        public string doPath => "MultiplePropertiesPrefix"; // is allways "Multiple..." because we cant be sure what the IBodyCaptureComponent is
        public string undoPath => "MultiplePropertiesPrefix";
        
        /// <summary>
        /// Filled only by a successful Do; it stays null before that or after a failed pairing.
        /// </summary>
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }
        public BaseLiveInputComponent LiveInputComponent { get; }
        
        public PairNewtonWithBodyCaptureCommand(World world, NewtonComponent newton, BaseLiveInputComponent bodyLive) {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newton ?? throw new ArgumentNullException(nameof(newton));
            LiveInputComponent = bodyLive ?? throw new ArgumentNullException(nameof(bodyLive));
        }

        public bool Do() {
            if (!_world.PairNewtonWithBodyCapture(_newtonComponent, LiveInputComponent, out List<object> values)) return false;
            
            doValues = values.ToArray();
            return true;
        }

        public bool Redo() {
            return Do();
        }

        public bool Undo() {
            // Undo unpairs whatever body capture the Newton holds and does not re-pair any device
            // that was paired before Do.
            if (!_world.UnpairNewtonFromBodyCapture(_newtonComponent, out List<object> values)) return false;
            
            undoValues = values.ToArray();
            return true;
        }
    }
}
