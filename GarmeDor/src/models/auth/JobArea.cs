/*
 * Job area values; Unknown is zero, so an unset field reads Unknown.
 */
namespace GarmeDor.models.auth
{
    public enum JobArea
    {
        Unknown,
        AnimationVfx,
        GameVrArDevelopment,
        AdvertisementCommunication,
        Academic,
        SportsHealth,
        Other
    }
}
