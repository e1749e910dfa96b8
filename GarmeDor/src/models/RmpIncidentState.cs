/*
 * Incident states; Investigating is zero, so an unset field reads Investigating.
 */
namespace GarmeDor.models
{
    public enum RmpIncidentState
    {
        Investigating,
        Identified,
        Monitoring,
        Resolved
    }
}
