/*
 * Typed Data for GetTeamDetails; RmpApi reads its Users list.
 */
namespace GarmeDor.models.responses
{
    public class GetTeamDetailsResponse
    {
        public GarmeDor.models.RmpUsers GetTeamDetails;
    }
}
