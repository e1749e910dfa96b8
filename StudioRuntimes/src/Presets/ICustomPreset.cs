using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.Presets
{
	/// <summary>
	/// A preset made by a user and stored with the team.
	/// </summary>
	public interface ICustomPreset
	{
		long CreatedAt { get; }
		long LastModified { get; }
		UserId CreatedBy { get; }
	}
}
