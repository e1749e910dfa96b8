namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
    /// <summary>
    /// The three glove calibration poses; the value is the pose's slot in the calibration.
    /// Pose1: closed fist, wrist flexed. Pose2: straight wrist hanging down. Pose3: wrist extended.
    /// </summary>
    public enum SmartglovesCalibrationPose
    {
        Pose1 = 0,
        Pose2 = 1,
        Pose3 = 2
    }
}
