/*
 * Organization size values; Unknown is zero, so an unset field reads Unknown.
 */
namespace GarmeDor.models.auth
{
    public enum OrganizationSize
    {
        Unknown,
        One,
        TwoPlus,
        ElevenPlus,
        FiftyPlus,
        TwoHundredPlus,
        FiveHundredPlus
    }
}
