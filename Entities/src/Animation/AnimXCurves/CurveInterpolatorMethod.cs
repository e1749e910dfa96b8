namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// Curve function used by a Bezier span.
    /// </summary>
    public enum CurveInterpolatorMethod
    {
        Bezier,
        Hermite,
        Sine,
        Parabolic,
        TangentLog
    }
}
