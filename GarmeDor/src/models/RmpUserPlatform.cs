/*
 * Two platform values; Windows is zero, so an unset field reads Windows.
 */
namespace GarmeDor.models
{
    public enum RmpUserPlatform
    {
        Windows,
        MacOS
    }
}
