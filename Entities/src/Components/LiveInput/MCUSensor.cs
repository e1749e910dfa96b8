namespace Entities.Components.LiveInput
{
    /// <summary>
    /// The sensor a tracker is bound to, given as the index of the bone it sits on; NoSensor, above
    /// every bone index, means no binding.
    /// </summary>
    public enum MCUSensor
    {
        NoSensor = 255
    }
}
