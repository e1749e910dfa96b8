using Entities.Animation.Layers.PostProcess;
using Serilog;

namespace Entities.Animation.Layers
{
    /// <summary>
    /// A constraint whose work is done after playback, on a post process layer of its own.
    /// </summary>
    public interface IPostProcessable
    {
        bool DoProcessing { get; }
        BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip, BaseLayer targetlayer, ILogger logger);
    }
}
