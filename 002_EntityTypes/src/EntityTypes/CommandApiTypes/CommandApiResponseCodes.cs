using EntityTypes.Enums;

namespace EntityTypes.CommandApiTypes
{
		/// <summary>
		/// Values are set explicitly and sent to clients, so existing numbers must stay fixed; 0
		/// means success.
		/// </summary>
		public enum CommandApiResponseCodes
	{
				OK = 0,
				NO_CALIBRATEABLE_ACTORS = 1,
				NO_TRACKABLE_ACTORS = 2,
				CALIBRATION_ALREADY_ONGOING = 3,
				RECORDING_ALREADY_STARTED = 4,
				RECORDING_NOT_STARTED = 5,
				UNEXPECTED_ERROR = 6,
				MUST_BE_NUMBER = 7,
				INVALID_REQUEST = 8,
				COMMAND_INPUT_IS_EMPTY = 9,
				COMMAND_INPUT_INVALID = 10,
				INVALID_BONE_NAME = 11,
				INVALID_TIMECODE_FORMAT = 12,
				NO_ACTOR_FOUND_BY_DEVICE_ID = 13,
				NO_LIVE_DEVICES = 14,
				NO_PAIRED_LIVE_DEVICES = 15,
				DEVICE_IS_NO_SMARTSUIT = 16,
				WORLD_REF_NOT_SET = 17,
				NOT_SUPPORTED_IN_SUBSCRIPTION_PLAN = 18,
				NO_CHARACTERIZATION_FOUND = 19,
				MOTION_FRAME_IS_NOT_READY = 20,
				NO_VISIBLE_ACTOR_OR_CHARACTER_FOUND = 21,
	}
}
