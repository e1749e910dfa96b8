// Stands in for Amazon.Extensions.CognitoAuthentication (user pool, user, session and auth flows):
// the members Authentication calls, sent through AmazonCognitoIdentityProviderClient to the
// sign-in service stand-in. The password flow sends the password to that local stand-in in place of
// the SRP exchange.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Newtonsoft.Json.Linq;

namespace Amazon.Extensions.CognitoAuthentication
{
    public class InitiateSrpAuthRequest
    {
        public string Password { get; set; }
    }

    public class InitiateRefreshTokenAuthRequest
    {
        public AuthFlowType AuthFlowType { get; set; }
    }

    public class AuthFlowResponse
    {
        public AuthenticationResultType AuthenticationResult { get; set; }
    }

    public class CognitoUserSession
    {
        public string IdToken { get; }
        public string AccessToken { get; }
        public string RefreshToken { get; }
        public DateTime IssuedTime { get; }
        public DateTime ExpirationTime { get; }

        public CognitoUserSession(string idToken, string accessToken, string refreshToken, DateTime issuedTime, DateTime expirationTime)
        {
            IdToken = idToken;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            IssuedTime = issuedTime;
            ExpirationTime = expirationTime;
        }
    }

    public class CognitoUserPool
    {
        internal AmazonCognitoIdentityProviderClient Provider { get; }
        public string PoolID { get; }
        public string ClientID { get; }

        /// <summary>
        /// clientSecret is ignored, so requests carry no SECRET_HASH, unlike the library's pool,
        /// which derives one from it.
        /// </summary>
        public CognitoUserPool(string poolId, string clientId, AmazonCognitoIdentityProviderClient provider, string clientSecret = null)
        {
            PoolID = poolId;
            ClientID = clientId;
            Provider = provider;
        }

        /// <summary>
        /// validationData is not sent, unlike the library, which passes it as ValidationData.
        /// </summary>
        public Task SignUpAsync(string userId, string password, IDictionary<string, string> userAttributes, IDictionary<string, string> validationData) =>
            Provider.CallAsync("SignUp", new JObject { ["Username"] = userId, ["Password"] = password, ["UserAttributes"] = ToAttributes(userAttributes) });

        internal static JArray ToAttributes(IDictionary<string, string> attributes) =>
            new JArray((attributes ?? new Dictionary<string, string>()).Select(a => new JObject { ["Name"] = a.Key, ["Value"] = a.Value }));
    }

    public class CognitoUser
    {
        private readonly AmazonCognitoIdentityProviderClient _provider;

        /// <summary>
        /// Starts as the name the user was made with (the email on sign-in); a successful
        /// password sign-in replaces it with the user's id from the service.
        /// </summary>
        public string Username { get; private set; }
        public string ClientID { get; }
        public CognitoUserPool UserPool { get; }
        public CognitoUserSession SessionTokens { get; set; }

        public CognitoUser(string userId, string clientId, CognitoUserPool pool, AmazonCognitoIdentityProviderClient provider, string clientSecret = null)
        {
            Username = userId;
            ClientID = clientId;
            UserPool = pool;
            _provider = provider;
        }

        public async Task<AuthFlowResponse> StartWithSrpAuthAsync(InitiateSrpAuthRequest request)
        {
            return await InitiateAuth(AuthFlowType.USER_PASSWORD_AUTH, new JObject { ["USERNAME"] = Username, ["PASSWORD"] = request.Password });
        }

        public Task<AuthFlowResponse> StartWithRefreshTokenAuthAsync(InitiateRefreshTokenAuthRequest request) =>
            InitiateAuth(request.AuthFlowType, new JObject { ["USERNAME"] = Username, ["REFRESH_TOKEN"] = SessionTokens?.RefreshToken });

        /// <summary>
        /// SessionTokens is replaced even when the answer has no AuthenticationResult, leaving null
        /// tokens; the library keeps the old session in that case.
        /// </summary>
        private async Task<AuthFlowResponse> InitiateAuth(AuthFlowType flow, JObject parameters)
        {
            var json = await _provider.CallAsync("InitiateAuth", new JObject { ["AuthFlow"] = flow.Value, ["AuthParameters"] = parameters });
            var result = json["AuthenticationResult"]?.ToObject<AuthenticationResultType>();
            if ((string)json["Username"] is string username)
                Username = username;
            SessionTokens = new CognitoUserSession(result?.IdToken, result?.AccessToken, result?.RefreshToken ?? SessionTokens?.RefreshToken,
                DateTime.UtcNow, DateTime.UtcNow.AddSeconds(result?.ExpiresIn ?? 0));
            return new AuthFlowResponse { AuthenticationResult = result };
        }

        public Task ResendConfirmationCodeAsync() => _provider.CallAsync("ResendConfirmationCode", new JObject { ["Username"] = Username });

        /// <summary>
        /// forcedAliasCreation is not sent, unlike the library, which passes it as
        /// ForceAliasCreation.
        /// </summary>
        public Task ConfirmSignUpAsync(string confirmationCode, bool forcedAliasCreation) =>
            _provider.CallAsync("ConfirmSignUp", new JObject { ["Username"] = Username, ["ConfirmationCode"] = confirmationCode });

        public Task ForgotPasswordAsync() => _provider.CallAsync("ForgotPassword", new JObject { ["Username"] = Username });

        public Task ConfirmForgotPasswordAsync(string confirmationCode, string newPassword) =>
            _provider.CallAsync("ConfirmForgotPassword", new JObject { ["Username"] = Username, ["ConfirmationCode"] = confirmationCode, ["Password"] = newPassword });

        /// <summary>
        /// This and UpdateAttributesAsync send whatever access token is held, null included, where
        /// the library first throws NotAuthorizedException if the session is missing or expired.
        /// </summary>
        public async Task<GetUserResponse> GetUserDetailsAsync()
        {
            var json = await _provider.CallAsync("GetUser", new JObject { ["AccessToken"] = SessionTokens?.AccessToken });
            return json.ToObject<GetUserResponse>();
        }

        public Task UpdateAttributesAsync(IDictionary<string, string> attributes) =>
            _provider.CallAsync("UpdateUserAttributes", new JObject { ["AccessToken"] = SessionTokens?.AccessToken, ["UserAttributes"] = CognitoUserPool.ToAttributes(attributes) });
    }
}
