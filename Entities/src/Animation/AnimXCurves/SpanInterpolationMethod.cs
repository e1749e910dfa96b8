namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// Interpolation used between two keys.
    /// </summary>
    public enum SpanInterpolationMethod
    {
        Bezier,
        Linear,
        Step,
        StepNext
    }
}
