/*
 * Declares a preset whose data is an ActorProfileData, adding no members.
 */
using Entities.Components;

namespace StudioRuntimes.Presets
{
	public interface IActorProfilePreset : IStudioPreset<ActorProfileData>
	{
	}
}
