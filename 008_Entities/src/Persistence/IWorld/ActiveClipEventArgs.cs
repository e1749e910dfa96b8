using System;
using Entities.Animation.ClipPlayer;

namespace Entities.Persistence.IWorld;

/// <summary>
/// Names the clip that became the world's active clip, or stopped being it.
/// </summary>
public class ActiveClipEventArgs : EventArgs
{
    public IClipPlayer Clip { get; }

    public ActiveClipEventArgs(IClipPlayer clip)
    {
        Clip = clip;
    }
}
