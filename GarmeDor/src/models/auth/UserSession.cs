/*
 * Stores a signed-in user's identity, analytics consent choice and three tokens with two expiry
 * times. The Serializable attribute lets serializers that honour it persist the session.
 */
using System;

namespace GarmeDor.models.auth
{
  [Serializable]
  public class UserSession
  {
    public ValueObjects.UserId userId { get; set; }

    /// <summary>
    /// Team id kept as a plain string, unlike the typed userId.
    /// </summary>
    public string storedTeamId { get; set; }

    public string email { get; set; }
    public auth.ConsentState analyticsConsent { get; set; }

    public string givenName { get; set; }
    public string familyName { get; set; }

    public string idToken { get; set; }
    public string accessToken { get; set; }
    public string refreshToken { get; set; }

    public DateTime expirationTime { get; set; }
    public DateTime refreshExpirationTime { get; set; }
  }
}
