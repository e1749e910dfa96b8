/*
 * Lists two versions, V1 = 0 and V2 = 1.
 */
namespace EntityTypes.CommandApiTypes
{
	public enum SupportedVersions
	{
		V1,
		V2
	}
}
