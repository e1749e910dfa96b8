/*
 * Carries the time and play state sent with WorldAnimatorController's time-update and interaction
 * events.
 */
using System;

namespace Entities.Animator
{
    public class TimeUpdateEventArgs : EventArgs
    {
        public EntityTypes.TimeLong currentTime;
        public bool isPlaying { get; private set; }

        public TimeUpdateEventArgs(EntityTypes.TimeLong currentTime, bool isPlaying)
        {
            this.currentTime = currentTime;
            this.isPlaying = isPlaying;
        }
    }
}
