/*
 * Holds the options of one calibration request, read and written as JSON under the snake_case
 * names set by JsonProperty. A field missing from the JSON keeps its initializer value.
 */
using System;
using EntityTypes.Animation;
using Newtonsoft.Json;

namespace EntityTypes.CommandApiTypes
{
    /// <summary>
    /// Settings of one calibration run; the defaults calibrate every paired device in T-pose.
    /// </summary>
    [Serializable]
    public class CommandAPICalibrationInput
    {
        [JsonProperty(PropertyName = "use_custom_pose")]
        public bool useCustomPose { get; set; } = false;

        [JsonProperty(PropertyName = "pose")]
        public BalancedNewtonPose pose { get; set; } = BalancedNewtonPose.TPose;

        [JsonProperty(PropertyName = "skip_suit")]
        public bool skipSuit { get; set; } = false;

        [JsonProperty(PropertyName = "skip_gloves")]
        public bool skipGloves { get; set; } = false;

        [JsonProperty(PropertyName = "skip_coil")]
        public bool skipCoil { get; set; } = false;

        [JsonProperty(PropertyName = "skip_coil_xz")]
        public bool skipCoil_XZ { get; set; } = false;

        [JsonProperty(PropertyName = "skip_coil_y")]
        public bool skipCoil_Y { get; set; } = false;

        [JsonProperty(PropertyName = "root_alignment_to_coil_space")]
        public bool DoRootAlignmentToCoilSpace { get; set; } = false;

        /// <summary>
        /// The only option whose default is true.
        /// </summary>
        [JsonProperty(PropertyName = "auto_clear_calibration_state")]
        public bool AutoClearCalibrationState { get; set; } = true;

        /// <summary>
        /// Leaves out the coil axis flags, the root alignment and the auto clear setting.
        /// </summary>
        public override string ToString() => $"{pose} (custom {useCustomPose}), skip suit {skipSuit}, gloves {skipGloves}, coil {skipCoil}";
    }
}
