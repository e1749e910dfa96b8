/*
 * Sorts a studio version error into an HTTP, a JSON or another failure.
 */
namespace StudioRuntimes
{
	public enum StudioVersionExceptionType
	{
		HttpError,
		JsonError,
		UnknownError
	}
}
