/*
 * Pairs a Newton component with a face-capture component through the World. The value lists from
 * pairing and unpairing are kept as the do and undo payloads under the shared multiple-properties
 * path. The constructor rejects null arguments, and Redo repeats Do.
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

    public class PairNewtonWithFaceCaptureCommand : IPairInputDeviceCommand {
        private readonly NewtonComponent _newtonComponent;
        private readonly FaceCaptureComponent _faceCaptureLiveComponent;
        private readonly World _world;

        public string doPath => "MultiplePropertiesPrefix"; // is allways "Multiple..." because we cant be sure what the IFaceCaptureComponent is
        public string undoPath => "MultiplePropertiesPrefix";
        
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }
        public BaseLiveInputComponent LiveInputComponent => _faceCaptureLiveComponent;

        public PairNewtonWithFaceCaptureCommand(World world, NewtonComponent newtonComponent,
                                                FaceCaptureComponent faceCaptureLiveComponent) {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newtonComponent ?? throw new ArgumentNullException(nameof(newtonComponent));
            _faceCaptureLiveComponent = faceCaptureLiveComponent ?? throw new ArgumentNullException(nameof(faceCaptureLiveComponent));
        }

        public bool Do() {
            // Unlike the body and glove pair commands, doValues is assigned before the result is
            // checked, so it is overwritten even when pairing reports false; the method then
            // returns that result.
            var wasPaired = _world.PairNewtonWithFaceCapture(_newtonComponent, _faceCaptureLiveComponent, out List<object> values);
            doValues = values.ToArray();
            return wasPaired;
        }

        public bool Redo() {
            return Do();
        }

        public bool Undo() {
            // Undo likewise returns the unpair result directly and stores the reported values in
            // either case.
            var wasUnpaired = _world.UnpairNewtonFromFaceCapture(_newtonComponent, out List<object> values);
            undoValues = values.ToArray();
            return wasUnpaired;
        }
    }
}
