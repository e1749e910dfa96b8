/*
 * Entitlement states; NONE is zero, so an unset field reads NONE.
 */
namespace GarmeDor.models
{
    public enum RmpEntitlementStatus
    {
        NONE,
        PAID,
        REFUNDED
    }
}
