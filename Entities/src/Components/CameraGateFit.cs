namespace Entities.Components
{
    /// <summary>
    /// How the camera's gate (its sensor size) is fitted into the rendered view.
    /// </summary>
    public enum CameraGateFit
    {
        None,
        Vertical,
        Horizontal,
        Fill,
        Overscan
    }
}
