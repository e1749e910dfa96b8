using System;
using EntityTypes;

namespace Entities.Animation.Actions
{
    /// <summary>
    /// An action that steps a simulation on the animatables it drives.
    /// </summary>
    public interface ISimulationAction
    {
        void PlaySimulations(ReadOnlySpan<BaseAnimatableReference> animatables, TimeLong time, TimeLong deltaTime, bool localRecording);
    }
}
