using MessagePack;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// The face blendshape limits a MediaPipe face is measured against. Saved with the component;
    /// it holds no limits of its own yet.
    /// </summary>
    [MessagePackObject]
    public class CanonicalLimits
    {
    }
}
