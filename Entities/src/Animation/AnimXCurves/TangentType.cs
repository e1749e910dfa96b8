namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// Kind of a key tangent; decides how the span leaving (or entering) the key is interpolated.
    /// </summary>
    public enum TangentType : byte
    {
        Linear,
        Step,
        StepNext,
        Fixed,
        Flat,
        Smooth,
        Clamped,
        Auto,
        Sine,
        Parabolic,
        Log
    }
}
