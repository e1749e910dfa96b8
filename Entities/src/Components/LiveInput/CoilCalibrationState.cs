namespace Entities.Components.LiveInput
{
    /// <summary>
    /// Why a Coil Pro calibration may or may not run; OK when it may.
    /// </summary>
    public enum CoilCalibrationState
    {
        OK,
        NO_COIL_CONNECTED,
        RESIDUAL_TOO_HIGH,
        TOO_CLOSE,
        TOO_FAR_AWAY,
        SATURATED_EMF_SENSOR,
        UNDECIDED_EMF_FLIP
    }
}
