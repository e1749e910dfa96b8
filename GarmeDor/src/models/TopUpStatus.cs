/*
 * Top-up states; PENDING is zero, so an unset field reads PENDING.
 */
namespace GarmeDor.models
{
    public enum TopUpStatus
    {
        PENDING,
        SUCCEEDED,
        FAILED
    }
}
