/*
 * Actor gender values; UNDEFINED is zero, so an unset field reads UNDEFINED.
 */
namespace GarmeDor.models
{
    public enum ActorGender
    {
        UNDEFINED,
        MALE,
        FEMALE
    }
}
