namespace StudioRuntimes
{
	/// <summary>
	/// How strongly a release is offered, as the version manifest's "update_type" says.
	/// </summary>
	public enum UpdateType
	{
		Optional,
		Mandatory
	}
}
