namespace StudioRuntimes.TransformHandles
{
    /// <summary>
    /// A handle editing one float value (heights, thresholds, retargeting settings).
    /// </summary>
    public interface IFloatChangeHandle : IHandle<float>
    {
    }
}
