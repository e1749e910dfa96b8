/*
 * Removes a Newton component's face-capture pairing and keeps the paired FaceCaptureComponent so
 * that Undo can restore it through the World. Do looks the pairing up before unpairing, since
 * afterwards it could no longer be read. The device and the reported values are saved only when
 * both steps succeed.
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
    public class UnpairNewtonFromFaceCaptureCommand : ICommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly World _world;
        /// <summary>
        /// Null until a Do succeeds, which makes Undo return false.
        /// </summary>
        private FaceCaptureComponent _previouslyPairedFaceCaptureComponent;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public UnpairNewtonFromFaceCaptureCommand( World world, NewtonComponent newtonComponent ) {
            _world = world ?? throw new ArgumentNullException( nameof(world) );
            _newtonComponent = newtonComponent ?? throw new ArgumentNullException( nameof(newtonComponent) );
        }

        public bool Do()
        {
            //Get paired liveinput component
            if( !_newtonComponent.TryGetPairedFaceCapture( out IWorld.PairedSensorhubDevice<FaceCaptureComponent> pairedFaceCapture, false ) )
                return false;

            //Unpair
            if (!_world.UnpairNewtonFromFaceCapture(_newtonComponent, out List<object> values)) return false;

            // Comes from the lookup made before unpairing; a failed unpair leaves the previous
            // device and doValues in place.
            _previouslyPairedFaceCaptureComponent = pairedFaceCapture.device;
            doValues = values.ToArray();
            return true;
        }

        /// <summary>
        /// Repeats the lookup, so Redo fails when the Newton has no face capture paired.
        /// </summary>
        public bool Redo() { return Do(); }

        public bool Undo() {
            if (_previouslyPairedFaceCaptureComponent == null ||
                !_world.PairNewtonWithFaceCapture(_newtonComponent, _previouslyPairedFaceCaptureComponent, out List<object> values))
                return false;
            undoValues = values.ToArray();
            return true;
        }
    }
}
