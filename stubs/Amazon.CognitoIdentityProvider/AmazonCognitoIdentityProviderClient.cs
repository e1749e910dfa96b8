// Stands in for the AWS SDK's Cognito identity provider client (AWSSDK.CognitoIdentityProvider):
// the members Authentication calls. Each call is a JSON POST to the configured ServiceURL, named by
// an X-Amz-Target header; the sign-in service stand-in (stubs/BackendServer) answers it from its
// users file. Failures come back as HTTP 400 with the error's type name in "__type" and are thrown
// as the exception of that name.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon
{
    public class RegionEndpoint
    {
        public static readonly RegionEndpoint USEast1 = new RegionEndpoint("us-east-1");

        public string SystemName { get; }

        private RegionEndpoint(string systemName) => SystemName = systemName;
    }
}

namespace Amazon.Runtime
{
    public abstract class AWSCredentials { }

    /// <summary>
    /// No credentials: the calls made here need none.
    /// </summary>
    public class AnonymousAWSCredentials : AWSCredentials { }
}

namespace Amazon.CognitoIdentityProvider
{
    public class AmazonCognitoIdentityProviderConfig
    {
        public string ServiceURL { get; set; }
        public RegionEndpoint RegionEndpoint { get; set; }
        public int MaxErrorRetry { get; set; }
        public TimeSpan? Timeout { get; set; }
    }

    public class AuthFlowType
    {
        public static readonly AuthFlowType USER_PASSWORD_AUTH = new AuthFlowType("USER_PASSWORD_AUTH");
        public static readonly AuthFlowType REFRESH_TOKEN = new AuthFlowType("REFRESH_TOKEN");
        public static readonly AuthFlowType REFRESH_TOKEN_AUTH = new AuthFlowType("REFRESH_TOKEN_AUTH");

        public string Value { get; }

        private AuthFlowType(string value) => Value = value;

        public override string ToString() => Value;
    }

    /// <summary>
    /// Derives straight from Exception with only a message, while the SDK's class derives from
    /// AmazonServiceException and also carries the error code and HTTP status.
    /// </summary>
    public class AmazonCognitoIdentityProviderException : Exception
    {
        public AmazonCognitoIdentityProviderException(string message) : base(message) { }
    }

    public class AmazonCognitoIdentityProviderClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _serviceUrl;

        /// <summary>
        /// Only ServiceURL and a positive Timeout are used. The credentials, RegionEndpoint and
        /// MaxErrorRetry are ignored, so each call goes once to ServiceURL with no retry, where the
        /// SDK client can take its endpoint from RegionEndpoint and retries failed requests up to
        /// MaxErrorRetry times.
        /// </summary>
        public AmazonCognitoIdentityProviderClient(AWSCredentials credentials, AmazonCognitoIdentityProviderConfig config)
        {
            _serviceUrl = config.ServiceURL;
            _httpClient = new HttpClient();
            if (config.Timeout.HasValue && config.Timeout.Value > TimeSpan.Zero)
                _httpClient.Timeout = config.Timeout.Value;
        }

        /// <summary>
        /// Sends one action and returns its JSON answer; a service error is thrown as its typed
        /// exception.
        /// </summary>
        internal async Task<JObject> CallAsync(string action, JObject body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _serviceUrl)
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService." + action);
            using var response = await _httpClient.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            var json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            if (!response.IsSuccessStatusCode)
                throw CognitoExceptions.Create((string)json["__type"], (string)json["message"] ?? response.ReasonPhrase);
            return json;
        }

        public void Dispose() => _httpClient.Dispose();
    }
}

namespace Amazon.CognitoIdentityProvider.Model
{
    public class AttributeType
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class GetUserResponse
    {
        public string Username { get; set; }
        public List<AttributeType> UserAttributes { get; set; }
    }

    public class AuthenticationResultType
    {
        public string AccessToken { get; set; }
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
    }

    public class NotAuthorizedException : AmazonCognitoIdentityProviderException { public NotAuthorizedException(string m) : base(m) { } }
    public class UserNotFoundException : AmazonCognitoIdentityProviderException { public UserNotFoundException(string m) : base(m) { } }
    public class UsernameExistsException : AmazonCognitoIdentityProviderException { public UsernameExistsException(string m) : base(m) { } }
    public class InvalidPasswordException : AmazonCognitoIdentityProviderException { public InvalidPasswordException(string m) : base(m) { } }
    public class UserNotConfirmedException : AmazonCognitoIdentityProviderException { public UserNotConfirmedException(string m) : base(m) { } }
    public class CodeMismatchException : AmazonCognitoIdentityProviderException { public CodeMismatchException(string m) : base(m) { } }
    public class InvalidParameterException : AmazonCognitoIdentityProviderException { public InvalidParameterException(string m) : base(m) { } }

    internal static class CognitoExceptions
    {
        /// <summary>
        /// Any error type not listed, such as ExpiredCodeException, comes out as the base
        /// exception, while the SDK throws its own class for it.
        /// </summary>
        internal static Exception Create(string type, string message) => type switch
        {
            nameof(NotAuthorizedException) => new NotAuthorizedException(message),
            nameof(UserNotFoundException) => new UserNotFoundException(message),
            nameof(UsernameExistsException) => new UsernameExistsException(message),
            nameof(InvalidPasswordException) => new InvalidPasswordException(message),
            nameof(UserNotConfirmedException) => new UserNotConfirmedException(message),
            nameof(CodeMismatchException) => new CodeMismatchException(message),
            nameof(InvalidParameterException) => new InvalidParameterException(message),
            _ => new AmazonCognitoIdentityProviderException(message)
        };
    }
}
