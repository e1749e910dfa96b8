/*
 * Maps each command API response code to the human-readable description sent back to callers.
 * ResponseMessage.Create(code) reads it through GetText, so the text here becomes a response's
 * description field whenever no custom message is supplied.
 */
using System.Collections.Generic;

namespace EntityTypes.CommandApiTypes
{
    public static class CommandApiResponseText
    {
        /// <summary>
        /// Built once when the class is first used. The collection initializer calls Add for each
        /// entry, and Add rejects duplicates, so a repeated key would make that first use throw;
        /// each code must appear only once.
        /// </summary>
        private static readonly Dictionary<CommandApiResponseCodes, string> _codes = new Dictionary<CommandApiResponseCodes, string>
        {
            { CommandApiResponseCodes.OK, "Ok" },
            { CommandApiResponseCodes.NO_CALIBRATEABLE_ACTORS, "No calibratable Actors found in the scene" },
            { CommandApiResponseCodes.NO_TRACKABLE_ACTORS, "No trackable Actors found in the scene" },
            { CommandApiResponseCodes.CALIBRATION_ALREADY_ONGOING, "Calibration is already ongoing" },
            { CommandApiResponseCodes.RECORDING_ALREADY_STARTED, "Recording is already ongoing" },
            { CommandApiResponseCodes.RECORDING_NOT_STARTED, "No ongoing recording" },
            { CommandApiResponseCodes.MUST_BE_NUMBER, "Must be a number" },
            { CommandApiResponseCodes.INVALID_REQUEST, "Invalid request" },
            { CommandApiResponseCodes.COMMAND_INPUT_IS_EMPTY, "Command input is empty" },
            { CommandApiResponseCodes.COMMAND_INPUT_INVALID, "Invalid data arrived for a command" },
            { CommandApiResponseCodes.INVALID_BONE_NAME, "Invalid bone name" },
            { CommandApiResponseCodes.INVALID_TIMECODE_FORMAT, "Invalid time code format" },
            { CommandApiResponseCodes.NO_ACTOR_FOUND_BY_DEVICE_ID, "No Actor found paired to the specified device ID" },
            { CommandApiResponseCodes.NO_LIVE_DEVICES, "No live input devices in the scene" },
            { CommandApiResponseCodes.NO_PAIRED_LIVE_DEVICES, "No live input devices in the scene have been paired to an Actor" },
            { CommandApiResponseCodes.DEVICE_IS_NO_SMARTSUIT, "Input device is not a Smartsuit Pro." },
            { CommandApiResponseCodes.WORLD_REF_NOT_SET, "Local world reference is not set" },
            { CommandApiResponseCodes.NOT_SUPPORTED_IN_SUBSCRIPTION_PLAN, "Current team subscription plan does not support this command" },
            { CommandApiResponseCodes.UNEXPECTED_ERROR, "Unexpected error" },
            { CommandApiResponseCodes.MOTION_FRAME_IS_NOT_READY, "Motion Frame is not ready" },
            { CommandApiResponseCodes.NO_VISIBLE_ACTOR_OR_CHARACTER_FOUND, "No visible actor or character found by a given name" },
        };

        public static string GetText(CommandApiResponseCodes code)
        {
            // A code missing from the table returns its enum name, and an undefined numeric value
            // returns its digits. GetText therefore never throws for a missing entry, and every
            // code still gets some description.
            return _codes.TryGetValue(code, out var text) ? text : code.ToString();
        }
    }
}
