/*
 * Removes a Newton component's body-capture pairing and remembers the device so that Undo can pair
 * it again. Do first looks up the current pairing and then unpairs through the World; it records
 * the device and the reported values only when both steps succeed. Undo re-pairs with the recorded
 * device and keeps the values that call reports.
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
    public class UnpairNewtonFromBodyCaptureCommand : ICommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly World _world;
        /// <summary>
        /// Stays null until a Do succeeds; Undo returns false while it is null.
        /// </summary>
        private BaseLiveInputComponent _previouslyPairedSmartsuitProComponent;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public UnpairNewtonFromBodyCaptureCommand( World world, NewtonComponent newton ) {
            _world = world ?? throw new ArgumentNullException( nameof(world) );
            _newtonComponent = newton ?? throw new ArgumentNullException( nameof(newton) );
        }

        public bool Do()
        {
            //Get paired liveinput component
            if( !_newtonComponent.TryGetPairedBodyCapture( out IWorld.PairedSensorhubDevice<BaseLiveInputComponent> pairedBodyCapture,
                                                           false, false ) )
                return false;
            //Unpair
            if (!_world.UnpairNewtonFromBodyCapture(_newtonComponent, out List<object> values)) return false;

            // Stored only after the unpair succeeds, so a failed Do keeps the device from an
            // earlier run.
            _previouslyPairedSmartsuitProComponent = pairedBodyCapture.device;
            doValues = values.ToArray();
            return true;
        }

        /// <summary>
        /// Redo looks the pairing up again, so it fails if nothing is paired at that moment.
        /// </summary>
        public bool Redo() { return Do(); }

        public bool Undo() {
            if (_previouslyPairedSmartsuitProComponent == null ||
                !_world.PairNewtonWithBodyCapture(_newtonComponent, _previouslyPairedSmartsuitProComponent, out List<object> values))
                return false;

            undoValues = values.ToArray();
            return true;
        }
    }
}
