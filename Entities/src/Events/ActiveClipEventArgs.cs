namespace Entities.Events
{
    using System;
    using Entities.Animation.ClipPlayer;

    /// <summary>
    /// Carries the clip player that was set as, or cleared from being, the world's active clip.
    /// </summary>
    public class ActiveClipEventArgs : EventArgs
    {
        public IClipPlayer Clip { get; }

        public ActiveClipEventArgs(IClipPlayer clip)
        {
            Clip = clip;
        }
    }
}
