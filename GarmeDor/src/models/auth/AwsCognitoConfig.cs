/*
 * Holds settings for a hosted user-pool login: environment, domain, service URL, pool id, client
 * id and client secret.
 */
namespace GarmeDor.models.auth
{
  public class AwsCognitoConfig
  {
    public string environmentId { get; set; }
    public string domain { get; set; }
    public string cognitoServiceUrl { get; set; }
    public string cognitoUserPoolId { get; set; }
    public string cognitoClientId { get; set; }
    public string cognitoClientSecret { get; set; }
  }
}
