/*
 * Runs a suit and gloves calibration on one NewtonComponent from a command-API input and records
 * the property changes it returns as doValues under a fixed multi-property path; Undo and Redo do
 * nothing and report false.
 */
using System;
using Entities.Components;
using EntityTypes.CommandApiTypes;

namespace EntitiesUserFunctions.Commands
{
    public class CalibrationCommand : ICommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly CommandAPICalibrationInput _input;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public CalibrationCommand(NewtonComponent newtonComponent, CommandAPICalibrationInput calibrationInput)
        {
            _newtonComponent = newtonComponent ?? throw new ArgumentNullException(nameof(newtonComponent));
            _input = calibrationInput ?? throw new ArgumentNullException(nameof(calibrationInput));
            doPath = "MultiplePropertiesPrefix";

        }

        public bool Do()
        {
            // With both parts skipped there is nothing to calibrate, so doValues keep their
            // earlier contents.
            if(_input.skipSuit && _input.skipGloves) return false;

            var valueChanges = _newtonComponent.Calibrate(_input);
            
            doValues = valueChanges.ToArray();

            return true;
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
