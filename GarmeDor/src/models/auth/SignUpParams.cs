/*
 * Carries the data of a new account registration: credentials, the user's name, two profile
 * answers and a mailing-list opt-in flag.
 */
namespace GarmeDor.models.auth
{
  public class SignUpParams
  {
    public string email { get; set; }
    public string password { get; set; }
    public string givenName { get; set; }
    public string familyName { get; set; }
    public JobArea jobArea { get; set; }
    public OrganizationSize organizationSize { get; set; }
    public bool optInMailingList { get; set; }
  }
}
