namespace Entities.Components.LiveInput
{
    /// <summary>
    /// The three poses a glove calibration records, in order; the value is the pose's slot.
    /// </summary>
    public enum SmartglovesCalibrationPose
    {
        FIST_WRIST_FLEX = 0,
        WRIST_STRAIGHT_DOWN = 1,
        WRIST_EXTEND = 2
    }
}
