/*
 * Wraps a Cognito user pool for sign-up, password sign-in, token refresh, email verification,
 * password reset and reading or writing user attributes. It also runs a browser-based single
 * sign-on flow that waits for tokens pushed through RmpPublicApi. Every Cognito call goes through
 * TaskOrTimeout, which races the SDK task against a cancellable delay, runs a callback on success
 * and rebuilds the client and pool on timeout or cancellation. Successful sign-ins and refreshes
 * replace the shared _session, which the attribute methods then read for user id and tokens, so
 * one of those must succeed first. Most failures come back as CognitoResult values mapped from
 * exception type names instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;
using Amazon.Extensions.CognitoAuthentication;
using Amazon.Runtime;
using Serilog;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.inputs;
using GarmeDor.models.ValueObjects;
using Newtonsoft.Json.Linq;
using Entities.Abstractions.Helper;
using Entities.Helper;


namespace GarmeDor
{
	/// <summary>
	/// Each instance owns one Cognito client and pool, chosen for a single environment at
	/// construction and rebuilt after any call that times out or is cancelled.
	/// </summary>
	public class Authentication
	{
		/// <summary>
		/// Set once from GetConfig; supplies the service URL, pool id, client id and secret to
		/// InitProvider and to every CognitoUser built here.
		/// </summary>
		private readonly AwsCognitoConfig _config;
		/// <summary>
		/// Replaced together with _provider by InitProvider, so later calls use the fresh pair
		/// after a timeout.
		/// </summary>
		private CognitoUserPool _userPool;
		private AmazonCognitoIdentityProviderClient _provider;
		/// <summary>
		/// Holds the current user's tokens and profile; sign-in, refresh and sign-out replace it,
		/// and the attribute methods read it.
		/// </summary>
		private UserSession _session;
		/// <summary>
		/// Used only for the revoke request in SignOut, with a 3-second timeout set in the
		/// constructor.
		/// </summary>
		private HttpClient _httpClient;
		/// <summary>
		/// Number of seconds TaskOrTimeout waits; InitProvider sets the SDK timeout half a second
		/// below it.
		/// </summary>
		private int _timeoutSeconds;

		/// <summary>
		/// True only for the Studio consumer; it makes SignUp pre-set the analytics opt-in and EULA
		/// attributes.
		/// </summary>
		private bool _setStudioOptIn;
		/// <summary>
		/// Set by SignInSSO and by a refresh through the web client, and cleared by SignIn; SignOut
		/// revokes the refresh token only when it is true.
		/// </summary>
		private bool _hasWebSession;
		private const string OPTED_IN_ANALYTICS_USER_VARIABLE_NAME = "custom:studio_ut_opt_in";
		private const string READ_EULA_V_2_VARIABLE_NAME = "custom:studio_eula_v2_read";

		/// <summary>
		/// Client id for the web flow, picked per environment in the constructor; it stays null for
		/// an environmentId not listed there.
		/// </summary>
		private readonly string _webClientId;
		
		private Process _loginProcess = null;
		/// <summary>
		/// Request id from CreateRequestToken; SignInSSO subscribes with it and SignOut
		/// unsubscribes with it.
		/// </summary>
		private string _requestId = null;
		/// <summary>
		/// Filled from the token info pushed to the subscription in SignInSSO.
		/// </summary>
		private RmpRequestTokenInfo _tokens = null;
		private string _idUrl = null;

		private readonly RmpPublicApi _pubApi;

		public UserSession Session => _session;
		public GarmeDor.models.auth.AuthEnvironment Environment { get; }
		
		/// <summary>
		/// Sets the timeout before InitProvider, which reads it, then picks the web sign-in URL and
		/// web client id by environmentId.
		/// </summary>
		private Authentication(AwsCognitoConfig config, int timeoutSeconds = 6)
		{
			_timeoutSeconds = timeoutSeconds;
			_config = config;
			
			_session = new UserSession();
			_httpClient = new HttpClient();
			_httpClient.Timeout = TimeSpan.FromSeconds(3);
			
			InitProvider();

		    // Any environmentId outside these four leaves _idUrl and _webClientId null.
		    if (_config.environmentId == "development")
		    {
				_idUrl = JalvorixUrls.GetEnvironmentUrl(AuthEnvironment.Development);
		        _webClientId = Trans("µð¸éäçòñé·ìöñ°¹äé´òëîèæ²âð", -128);
			}
		    else if (_config.environmentId == "devrelease")
		    {
				_idUrl = JalvorixUrls.GetEnvironmentUrl(AuthEnvironment.DevRelease);
				_webClientId = Trans("ǰǲȦǳȤǴȴȯǮȣȥǴȲȮȩȯȬǯǱǮȩǮǲȢǳȩ", -446);
			}
		    else if (_config.environmentId == "staging")
		    {
				_idUrl = JalvorixUrls.GetEnvironmentUrl(AuthEnvironment.Staging);
				_webClientId = Trans("ęĕŃėōŗĒŌńōŖĔŐŉŒŅōōĕőňĔŎĘŘŉ", -226);
			}
		    else if (_config.environmentId == "production")
		    {
				_idUrl = JalvorixUrls.GetEnvironmentUrl(AuthEnvironment.Production);
		        _webClientId = Trans("ɓəʊɓɕɒɗʃʉʃʏɕʅʉʃʂʔʐʊʏʃɖɖɒɗʄ", -544);
			}
		}

		/// <summary>
		/// GetConfig runs as the argument, and the private constructor builds the provider before
		/// Environment, the opt-in flag and _pubApi are set here.
		/// </summary>
		public Authentication(ILogger logger, AuthConsumer appConsumer = AuthConsumer.Studio, AuthEnvironment env = AuthEnvironment.Production, int timeoutSeconds = 6) : this(GetConfig(appConsumer, env), timeoutSeconds)
		{
			Environment = env;
			_setStudioOptIn = appConsumer == AuthConsumer.Studio;
			_pubApi = new RmpPublicApi(logger, Environment);
		}

		public Authentication(ILogger logger, AuthEnvironment env = AuthEnvironment.Production, int timeoutSeconds = 6) : this(logger, AuthConsumer.Studio, env, timeoutSeconds) {}
		
		public void SetSession(UserSession session) => _session = session;

		public AwsCognitoConfig getConfig()
		{
			return _config;
		}

		/// <summary>
		/// Maps each environment to a fixed config whose client id and secret are stored shifted
		/// and restored by Trans; any other value returns null.
		/// </summary>
		private static AwsCognitoConfig GetConfig(AuthConsumer appConsumer, AuthEnvironment env)
		{
			switch (env)
			{
				case AuthEnvironment.Development:
					return new AwsCognitoConfig
					{
						environmentId = "development",
						domain = "development.example",
						cognitoServiceUrl = JalvorixUrls.Local("https://auth.development.example"), 
						cognitoUserPoolId = "<development-user-pool-id>",
						cognitoClientId = Trans("őŕŎƉŐƑƍŏŌƍŔƉƇƉƇœƃōŔƏŔŒƏſƐŔ", -284),
						cognitoClientSecret = Trans("ˤ̩˪ˣ̤˨̥̙ˤ̨̦̜̠̔˩̝˩˫̕˧˩̠˨̢̛̩̞̣̩̦ˣ̘ˬ̧̘̔̚ˬ̡̦̕˧ˤˬ̦ˤ̢̢̣̙̔˧", -691),
					};
				case AuthEnvironment.DevRelease:
					return new AwsCognitoConfig
					{
						environmentId = "devrelease",
						domain = "devrelease.example",
						cognitoServiceUrl = JalvorixUrls.Local("https://auth.devrelease.example"),
						cognitoUserPoolId = "<devrelease-user-pool-id>",
						cognitoClientId = Trans("ΆΌεκι΅ελ\u038Bω΄ξ΅μμΊχΈϊε΅΄τ\u038DΊζ", -852),
						cognitoClientSecret = Trans("²æñµ¹â¸´î¶âçãè¸åèòï¹ôî÷çæ±èæ³ãêµçëìâí³êíñíë¹ºðäâºð÷ó", -129),
					};
				case AuthEnvironment.Staging:
					return new AwsCognitoConfig
					{
						environmentId = "staging",
						domain = "staging.example",
						cognitoServiceUrl = JalvorixUrls.Local("https://auth.staging.example"),
						cognitoUserPoolId = "<staging-user-pool-id>",
						cognitoClientId = Trans("ŌŉĐŐōĎĎŅŉŎņňċňēĐŁļłŃŀĻŅŃ", -218),
						cognitoClientSecret = Trans("îĥĤíĲõñĠóĦĞİĥõíöĥĨĠóĨĭíıĢħĩĳïĦĨĬıĤòïĞĦĢĢĦĬğõĢĬīõģĬħĨ", -189),
					};
				case AuthEnvironment.Production:
					return new AwsCognitoConfig
					{
						environmentId = "production",
						domain = "production.example",
						cognitoServiceUrl = JalvorixUrls.Local("https://auth.production.example"),
						cognitoUserPoolId = "<production-user-pool-id>",
						cognitoClientId = Trans("¯åµÝÝçâñ±ð´¬éïìµµê±°Ý¯ìáïã", -124),
						cognitoClientSecret = Trans("ɫȵȷɩɲɨɸɴȺȲɥɬȻȳɱɮɴɨɥȷɱɱɮȺɣɰɪɷɸɩɶɷɩɪȴȲɫɶȵɤȲɯȺɱɤɧȺɪȻɭɬ", -514),
					};
			}
			
			return null;
		}
		
		// Returns if sign-up was succesfull
		// If not, returns a SignUpError
		public async Task<CognitoResult> SignUp(SignUpParams signUpParams, CancellationToken ct)
		{
			// Returns before any network call when the email or password is empty.
			if (string.IsNullOrEmpty(signUpParams.email) || string.IsNullOrEmpty(signUpParams.password))
			{
				return CognitoResult.InvalidInput;
			}

      // The mailing-list flag is always sent, as the string true or false.
      var userAttributes = new Dictionary<string, string>
      {
        { "email", signUpParams.email },
        { "custom:mailing_list", (signUpParams.optInMailingList) ? "true" : "false" }
      };
			if (!string.IsNullOrEmpty(signUpParams.givenName))
			{
				userAttributes["given_name"] = signUpParams.givenName;
			}

			if (!string.IsNullOrEmpty(signUpParams.familyName))
			{
				userAttributes["family_name"] = signUpParams.familyName;
			}
			
			// Unknown job area or organization size leaves that attribute out instead of sending a
			// mapped default.
			if (signUpParams.jobArea != JobArea.Unknown)
			{
				userAttributes["custom:job_area"] = MapJobArea(signUpParams.jobArea);
			}

			if (signUpParams.organizationSize != OrganizationSize.Unknown)
			{
				userAttributes["custom:organization_size"] = MapOrganizationSize(signUpParams.organizationSize);
			}

			if (_setStudioOptIn)
			{
				userAttributes[OPTED_IN_ANALYTICS_USER_VARIABLE_NAME] = "true";
				userAttributes[READ_EULA_V_2_VARIABLE_NAME] = "true";
			}
			
			try
			{
				// TaskOrTimeout itself returns Success, Timeout or ConnectionLoss; an SDK error
				// rethrows from it into the catch below.
				return await TaskOrTimeout(_userPool.SignUpAsync(signUpParams.email, signUpParams.password, userAttributes,
				null), ct);
			}
			catch (Exception e)
			{
				var result = CognitoResult.UnknownError;
				
				// Matching on the type name maps SDK exceptions without referencing their types;
				// any other name stays UnknownError.
				var type = e.GetType().Name;
				if (type == "UsernameExistsException") result = CognitoResult.UserAlreadyExists;
				else if (type == "InvalidPasswordException") result = CognitoResult.InvalidPassword;

				return result;
			}
		}
		
		// Returns if sign-in was succesfull
		// If not, returns a SignInError
		public async Task<CognitoResult> SignIn(string email, string password, CancellationToken ct)
		{
			// The email is the user name, and the config client id and secret are used.
			var user = new CognitoUser(email, _config.cognitoClientId, _userPool, _provider, _config.cognitoClientSecret);

			try
			{
				var req = new InitiateSrpAuthRequest
				{
					Password = password
				};

				// The callback runs only if SRP finishes before the timeout; expiry comes from
				// ExpiresIn, so 3600 gives now plus one hour, while the refresh expiry is a fixed
				// 30 days.
				var result = await TaskOrTimeout(user.StartWithSrpAuthAsync(req), ct, res => {
					// A password sign-in is not a web session, so SignOut will not revoke its
					// refresh token.
					_hasWebSession = false;
					_session = new UserSession
					{
						userId = UserId.FromString(user.Username),
						email = email,
						accessToken = res.AuthenticationResult.AccessToken,
						idToken = res.AuthenticationResult.IdToken,
						refreshToken = res.AuthenticationResult.RefreshToken,
						expirationTime = DateTime.UtcNow.AddSeconds(res.AuthenticationResult.ExpiresIn),
						refreshExpirationTime = DateTime.UtcNow.AddDays(30),
						analyticsConsent = ConsentState.Unknown
					};
				});
				return result;
			}
			catch(Exception e)
			{
				var type = e.GetType().Name;
				var result = CognitoResult.UnknownError;
				
				if (type == "UserNotFoundException") result = CognitoResult.UserNotFound;
				else if (type == "NotAuthorizedException") result = CognitoResult.NotAuthorized;
				else if (type == "UserNotConfirmedException") result = CognitoResult.UserNotConfirmed;

				return result;
			}
		}
		
		/// <summary>
		/// Opens the sign-in page with a new request id and waits, with no timeout, for tokens
		/// pushed to the subscription; in test context it returns a generated session at once.
		/// </summary>
		public async Task<(CognitoResult ,UserSession)> SignInSSO(bool testContext = false)
		{
			Logger.GetLogger<Authentication>().Information("Entering sign-in SSO method in TeamAppsync/Auth..");
			
			try
			{
				// Reset on each attempt so fields from an earlier attempt are not carried over.
				_tokens = new RmpRequestTokenInfo();
				_loginProcess = new Process();

				try
				{
					if (_pubApi != null && testContext == false)
					{
						// The request id returned here goes both into the page URL and into the
						// subscription below.
						var reqToken = await _pubApi.CreateRequestToken("STUDIO2");
						_requestId = reqToken.request_id;
						reqToken.family_name = "";
						reqToken.given_name = "";
						
						_idUrl = JalvorixUrls.GetEnvironmentUrl(Environment);
						_idUrl = _idUrl + @"?request_id=" + _requestId;
						
						// Starting a process from the URL opens the login page; an exception here
						// is logged and rethrown.
						_loginProcess.StartInfo = new ProcessStartInfo(_idUrl);
						_loginProcess.Start();
					}
					else if (testContext == true)
					{
						var reqToken = await _pubApi.CreateRequestToken("STUDIO2");
						_requestId = reqToken.request_id;

						var rmpRequest = new RmpRequestTokenInput();
						
						RandomNumberGenerator cryptoRandomDataGenerator = new RNGCryptoServiceProvider();
	
						byte[] bytesCryptoRandomDataPart1 = new byte[30];
						byte[] bytesCryptoRandomDataPart2 = new byte[30];
						byte[] bytesCryptoRandomDataPart3 = new byte[30];
	
						// Random bytes become the test access token, so each test session gets a
						// different value.
						cryptoRandomDataGenerator.GetBytes(bytesCryptoRandomDataPart1);
						
						_session = new UserSession
						{
							userId = UserId.FromString("00000000-0000-4000-8000-000000000001"),
							email = "test.user@company.example",
							accessToken = Convert.ToBase64String(bytesCryptoRandomDataPart1),
							idToken = Convert.ToBase64String(bytesCryptoRandomDataPart2),
							refreshToken = Convert.ToBase64String(bytesCryptoRandomDataPart3),
							expirationTime = DateTime.UtcNow.AddSeconds(3600),
							refreshExpirationTime = DateTime.UtcNow.AddDays(30),
							analyticsConsent = ConsentState.Unknown
						};
						// Test context returns before any subscription is made.
						return (CognitoResult.Success, _session);
					}
				}
				catch (Exception ex)
				{
					// A failure while opening the browser is logged and then passed on to the
					// outer handler, so no subscription is made.
					Logger.GetLogger<Authentication>().Information("An error occurred trying to open the login tab:" + ex.ToString());	
					throw;
					
				}

				// Completed by the subscription callback; awaiting it has no timeout, so the
				// method waits until tokens arrive.
				TaskCompletionSource<RmpRequestTokenInfo> tcs = new TaskCompletionSource<RmpRequestTokenInfo>();

				// This method will run the subscription to the value change
				await _pubApi.SubscribeToTokenChange(_requestId, subscription =>
				{
					var task = Task.Run(() =>
					{
						// SetResult runs on a thread-pool task rather than directly inside the
						// subscription callback.
						tcs.SetResult(subscription);
					});
				});

				// Runs after tcs completes and copies the pushed fields into _tokens.
				await tcs.Task.ContinueWith(t =>
				{
					_tokens.access_token = tcs.Task.Result.access_token;
					_tokens.id_token = tcs.Task.Result.id_token;
					_tokens.refresh_token = tcs.Task.Result.refresh_token;
					_tokens.username = tcs.Task.Result.username;
					_tokens.email = tcs.Task.Result.email;
					_tokens.given_name = tcs.Task.Result.given_name;
					_tokens.family_name = tcs.Task.Result.family_name;
				});

				// A session is built only when all three tokens arrived; expiry is taken as one
				// hour from now because no lifetime is pushed.
				if ((_tokens.access_token != null) && (_tokens.id_token != null) && (_tokens.refresh_token != null))
				{
					_hasWebSession = true;
					_session = new UserSession
					{
						userId = _tokens.username,
						email = _tokens.email,
						accessToken = _tokens.access_token,
						idToken = _tokens.id_token,
						refreshToken = _tokens.refresh_token,
						expirationTime = DateTime.UtcNow.AddSeconds(3600),
						refreshExpirationTime = DateTime.UtcNow.AddDays(30),
						analyticsConsent = ConsentState.Unknown,
						familyName = _tokens.family_name,
						givenName = _tokens.given_name
					};
				}

				// Success is judged on _session, which holds the SSO tokens only when the block
				// above ran.
				if (_session.accessToken != null && _session.idToken != null)
				{
					return (CognitoResult.Success, _session);
				}
				else
				{
					return (CognitoResult.InvalidInput, null);
				}
			}
			catch(Exception ex)
			{
				// Errors from creating the request, opening the browser or subscribing land here
				// and map to CognitoResult the same way as in SignIn.
				var type = ex.GetType().Name;
				Logger.GetLogger<Authentication>().Information("Sign-in Exception Type: " + type.ToString());
				var result = CognitoResult.UnknownError;
				
				if (type == "UserNotFoundException") result = CognitoResult.UserNotFound;
				else if (type == "NotAuthorizedException") result = CognitoResult.NotAuthorized;
				else if (type == "UserNotConfirmedException") result = CognitoResult.UserNotConfirmed;

				return (result, null);
			}
		}

		// Returns if refresh was succesfull
		// If not, returns a SignInRefreshTokenError
		public async Task<CognitoResult> SignInRefreshToken(UserId userId, string refreshToken, CancellationToken ct, bool isTestContext = false)
		{
			// Returns before any network call when the user id is null or the refresh token is
			// blank.
			if (userId == null || string.IsNullOrWhiteSpace(refreshToken))
			{
				return CognitoResult.InvalidInput;
			}

			var clientId = _config.cognitoClientId;
			if (!isTestContext)
			{
				// The web client id is used for this call only. The shared config keeps its own
				// client id.
				clientId = _webClientId; 
			}

			// The web path builds the user with no secret; the test path uses the config client id
			// and its secret.
			CognitoUser user;
			if (!isTestContext)
			{
				user = new CognitoUser(userId.Value, clientId, _userPool, _provider, null);
			}
			else
			{
				user = new CognitoUser(userId.Value, clientId, _userPool, _provider, _config.cognitoClientSecret);
			}
			
			try
			{
				// Only the refresh token is real here; the issue and expiry times are local values
				// needed to build the session object.
				user.SessionTokens = new CognitoUserSession(null, null, refreshToken, DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
				// The web path uses REFRESH_TOKEN_AUTH and the test path uses REFRESH_TOKEN.
				var req = new InitiateRefreshTokenAuthRequest
				{
					AuthFlowType = isTestContext ? AuthFlowType.REFRESH_TOKEN : AuthFlowType.REFRESH_TOKEN_AUTH
				};
				
				var result = await TaskOrTimeout(user.StartWithRefreshTokenAuthAsync(req), ct, res => {
					// True on the non-test path, where the user was built with _webClientId.
					var isFromWeb = user.ClientID == _webClientId;
					
					_hasWebSession = isFromWeb;
					// Keeps the refresh token passed in and copies team, email, refresh expiry,
					// consent and names from the previous session, so _session must not be null
					// here.
					_session = new UserSession
					{
						userId = userId,
						storedTeamId = _session.storedTeamId,
						email = _session.email,
						accessToken = res.AuthenticationResult.AccessToken,
						idToken = res.AuthenticationResult.IdToken,
						refreshToken = refreshToken,
						expirationTime = DateTime.UtcNow.AddSeconds(res.AuthenticationResult.ExpiresIn),
						refreshExpirationTime = _session.refreshExpirationTime,
						analyticsConsent = _session.analyticsConsent,
						givenName = _session.givenName,
						familyName = _session.familyName
					};
				});
				return result;
			}
			catch(Exception e)
			{
				var type = e.GetType().Name;
				if (type == "NotAuthorizedException") return CognitoResult.NotAuthorized;
				if (e.HResult == -2146233088) return CognitoResult.Timeout;
				return CognitoResult.UnknownError;
			}
		}
		
		/// <summary>
		/// Unsubscribes any SSO request, revokes the refresh token at /oauth2/revoke for web
		/// sessions, then clears the session.
		/// </summary>
		public void SignOut()
		{
			Logger.GetLogger<Authentication>().Information("Authentication: SignOut");
			
			_pubApi?.UnsubscribeToTokenChange(_requestId);

			if (_hasWebSession && !string.IsNullOrEmpty(_session?.refreshToken))
			{
				Logger.GetLogger<Authentication>().Information("Invalidating refresh token..");
				
				var tokenParams = new Dictionary<string, string>
				{
					{"token", _session.refreshToken},
					{"client_id", _webClientId}
				};
				var revokeTokenContent = new FormUrlEncodedContent(tokenParams);
				// The revoke is not awaited, so SignOut returns at once and its outcome is never
				// observed.
				TaskHelper.FireAndForgetExecute(_httpClient.PostAsync(_config.cognitoServiceUrl + "/oauth2/revoke", revokeTokenContent));
			}

			// An empty session replaces the old one whether or not a revoke was sent.
			_session = new UserSession();
		}
		
		// Returns if resend was succesfull
		// If not, returns a SignUpError
		public async Task<CognitoResult> ResendVerificationCode(string email, CancellationToken ct)
		{
			// An InvalidParameterException from the resend is read as the user already being
			// confirmed.
			var user = new CognitoUser(email, _config.cognitoClientId, _userPool, _provider, _config.cognitoClientSecret);
			try
			{
				return await TaskOrTimeout(user.ResendConfirmationCodeAsync(), ct);
			}
			catch (Exception e)
			{
				var result = CognitoResult.UnknownError;
				
				var type = e.GetType().Name;
				if (type == "UserNotFoundException") result = CognitoResult.UserNotFound;
				else if (type == "InvalidParameterException") result = CognitoResult.UserAlreadyConfirmed;

				return result;
			}
		}
		
		// Returns if verify was succesfull
		// If not, returns a SignUpError
		public async Task<CognitoResult> VerifyEmail(string email, string confirmationCode, CancellationToken ct)
		{
			var user = new CognitoUser(email, _config.cognitoClientId, _userPool, _provider, _config.cognitoClientSecret);
			try
			{
				return await TaskOrTimeout(user.ConfirmSignUpAsync(confirmationCode, true), ct);
			}
			catch (Exception e)
			{
				var result = CognitoResult.UnknownError;
				
				var type = e.GetType().Name;
				if (type == "CodeMismatchException") result = CognitoResult.IncorrectVerificationCode;
				// A NotAuthorized error whose message says the status is CONFIRMED counts as
				// success, so verifying twice does not fail; other NotAuthorized errors stay
				// UnknownError.
				if (type == "NotAuthorizedException")
				{
					if (e.Message.Contains("status is CONFIRMED")) return CognitoResult.Success;
				};

				return result;
			}
		}
		
		// Returns if Forogt Password was succesfull
		// If not, returns a ForgotPasswordErrorType
		public async Task<CognitoResult> ForgotPassword(string email, CancellationToken ct)
		{
			var user = new CognitoUser(email, _config.cognitoClientId, _userPool, _provider, _config.cognitoClientSecret);
			try
			{
				return await TaskOrTimeout(user.ForgotPasswordAsync(), ct);
			}
			catch (Exception e)
			{
				var result = CognitoResult.UnknownError;
				
				var type =  e.GetType().Name;
				if (type == "UserNotFoundException") result = CognitoResult.UserNotFound;
				else if (type == "InvalidParameterException") result = CognitoResult.UserNotConfirmed;
				return result;
			}
		}
		
		// Returns if Confirm Password was succesfull
		// If not, returns a ConfirmPasswordErrorType
		public async Task<CognitoResult> ConfirmPassword(string email, string confirmationCode, string newPassword, CancellationToken ct)
		{
			var user = new CognitoUser(email, _config.cognitoClientId, _userPool, _provider, _config.cognitoClientSecret);
			try
			{
				return await TaskOrTimeout(user.ConfirmForgotPasswordAsync(confirmationCode, newPassword), ct);
			}
			catch (Exception e)
			{
				var result = CognitoResult.UnknownError;
				
				var type =  e.GetType().Name;
				if (type == "CodeMismatchException") result = CognitoResult.IncorrectVerificationCode;
				else if (type == "InvalidPasswordException") result = CognitoResult.InvalidPassword;

				return result;
			}
		}

		// Returns analytic_opt_in user attribute 
		public async Task<CognitoResult> CheckUserAttributeOptedInAnalytics(CancellationToken ct)
		{
			// User id and access token come from _session, so a sign-in or refresh must have
			// succeeded first; only the access token is attached for the details request.
			var user = new CognitoUser(_session.userId.Value, _config.cognitoClientId, _userPool, _provider, _config.cognitoClientSecret);
			user.SessionTokens = new CognitoUserSession(null, _session.accessToken, null, default(DateTime),
				DateTime.UtcNow.AddHours(1));
			try
			{
				return await TaskOrTimeout(user.GetUserDetailsAsync(), ct, userResponse: userResp =>
				{
					// if unknown, we have to ask again for consent
					var consentState = ConsentState.Unknown;
					
					if (userResp.UserAttributes != null)
					{
						foreach (var attribute in userResp.UserAttributes)
						{
							if (attribute.Name == OPTED_IN_ANALYTICS_USER_VARIABLE_NAME)
							{
								// Any value other than true counts as Rejected, so "false" gives
								// Rejected, while an absent attribute leaves Unknown.
								consentState = attribute.Value == "true" ? ConsentState.Accepted : ConsentState.Rejected;
								break;
							}
						}
					}

					// A Timeout or ConnectionLoss result skips this callback and leaves the stored
					// consent unchanged.
					if (_session != null)
						_session.analyticsConsent = consentState;
				});
			}
			catch (Exception e)
			{
				return CognitoResult.UnknownError;
			}
		}

		// Returns user name attributes 
		public async Task<CognitoResult> RefreshUserDetails(CancellationToken ct)
		{
			var user = new CognitoUser(_session.userId.Value, _config.cognitoClientId, _userPool, _provider, _config.cognitoClientSecret);
			user.SessionTokens = new CognitoUserSession(null, _session.accessToken, null, default(DateTime), DateTime.UtcNow.AddHours(1));
			try
			{
				return await TaskOrTimeout(user.GetUserDetailsAsync(), ct, userResponse: userResp =>
				{
					// Names missing from the response keep their previous values in _session.
					if (userResp.UserAttributes != null)
					{
						foreach (var attribute in userResp.UserAttributes)
						{
							if (attribute.Name == "given_name")
							{
								_session.givenName = attribute.Value;
							}
							else if (attribute.Name == "family_name")
							{
								_session.familyName = attribute.Value;
							}
						}
					}
				});
			}
			catch (Exception e)
			{
				return CognitoResult.UnknownError;
			}
		}
		
		// Sets user attributes
		public async Task<CognitoResult> SetUserAttributeOptedInAnalytics(ConsentState consent, CancellationToken ct)
		{
			var user = new CognitoUser(_session.userId.Value, _config.cognitoClientId, _userPool, _provider, _config.cognitoClientSecret);
			// All three tokens from _session are attached for the update.
			user.SessionTokens = new CognitoUserSession(_session.idToken, _session.accessToken, _session.refreshToken, default(DateTime), DateTime.UtcNow.AddHours(1));
			try
			{
				return await TaskOrTimeout(user.UpdateAttributesAsync(new Dictionary<string, string>
				{
					{OPTED_IN_ANALYTICS_USER_VARIABLE_NAME, consent == ConsentState.Accepted ? "true" : "false"},
					{READ_EULA_V_2_VARIABLE_NAME, "true"}
				}), ct);
			}
			catch (Exception e)
			{
				var type = e.GetType().Name;
				// A NullReferenceException raised by the update is reported as Success.
				if (type == "NullReferenceException")
				{
					return CognitoResult.Success;
				}
				return CognitoResult.UnknownError;
			}
		}

		/// <summary>
		/// Unlisted values fall back to other, the same string as JobArea.Other.
		/// </summary>
		private string MapJobArea(JobArea jobArea)
		{
			switch (jobArea)
			{
				case JobArea.AnimationVfx:
					return "animation_vfx";
				case JobArea.GameVrArDevelopment:
					return "game_vr_ar";
				case JobArea.AdvertisementCommunication:
					return "advertisement_communication";
				case JobArea.Academic:
					return "academic";
				case JobArea.SportsHealth:
					return "sports_health";
				case JobArea.Other:
					return "other";
				default:
					return "other";
			}
		}
		
		/// <summary>
		/// Maps each size bucket to the range string sent to the pool; FiftyPlus gives 51_200, and
		/// unlisted values fall back to 1.
		/// </summary>
		private static string MapOrganizationSize(OrganizationSize size)
		{
			switch (size)
			{
				case OrganizationSize.One:
					return "1";
				case OrganizationSize.TwoPlus:
					return "2_10";
				case OrganizationSize.ElevenPlus:
					return "11_50";
				case OrganizationSize.FiftyPlus:
					return "51_200";
				case OrganizationSize.TwoHundredPlus:
					return "201_500";
				case OrganizationSize.FiveHundredPlus:
					return "500_";
				default:
					return "1";
			}
		}
		
		// if the wait for the server's response times out or is cancelled, we create a new amazon authentication user pool and a new amazon authentication client
		private async Task<CognitoResult> TaskOrTimeout(Task mainTask, CancellationToken ct, Action<AuthFlowResponse> response = null, Action<GetUserResponse> userResponse = null)
		{
			// With the default 6 seconds this waits 6000 ms; cancelling ct ends the delay early as
			// a cancelled task.
			var cancellableTimeoutTask = Task.Delay(_timeoutSeconds * 1000, ct);
			
			// WhenAny returns whichever task finishes first, including a faulted mainTask, whose
			// error then rethrows from the await below.
			if (await Task.WhenAny(mainTask, cancellableTimeoutTask) == mainTask)
			{
				// The cast needs mainTask to produce the type the callback expects: response goes
				// with auth-flow tasks and userResponse with GetUserDetailsAsync.
				if (response != null) response(await (Task<AuthFlowResponse>)mainTask);
				else if (userResponse != null) userResponse(await (Task<GetUserResponse>)mainTask);
				else await mainTask;

				return CognitoResult.Success;
			}
			
			// The old client is disposed even though its call may still be running, and a new
			// client and pool serve later calls.
			_provider.Dispose();
			InitProvider();

			// Cancellation through ct gives ConnectionLoss; an elapsed delay gives Timeout.
			return cancellableTimeoutTask.IsCanceled ? CognitoResult.ConnectionLoss : CognitoResult.Timeout;
		}

		private void InitProvider()
		{
			var config = new AmazonCognitoIdentityProviderConfig();
			config.ServiceURL = _config.cognitoServiceUrl;
			config.RegionEndpoint = RegionEndpoint.USEast1;
			config.MaxErrorRetry = 0; // https://docs.aws.amazon.com/sdkfornet1/latest/apidocs/html/M_Amazon_Runtime_ClientConfig_MaxErrorRetry.htm
			// Half a second below the outer wait, so 6 gives 5.5 seconds and the SDK call is set
			// to end before TaskOrTimeout gives up.
			config.Timeout = TimeSpan.FromSeconds(_timeoutSeconds - 0.5); 
			
			// Anonymous credentials mean requests are sent without AWS signing.
			_provider = new AmazonCognitoIdentityProviderClient(new AnonymousAWSCredentials(), config);
			// The pool reads cognitoClientId from _config each time it is built.
			// SignInRefreshToken does not change that value.
			_userPool = new CognitoUserPool(_config.cognitoUserPoolId, _config.cognitoClientId, _provider, _config.cognitoClientSecret);
		}
		
		/// <summary>
		/// Shifts each character code by shift and wraps across the char range; 'b' (98) with shift
		/// -1 becomes 'a' (97), and code 0 with shift -1 becomes -1 + 65535 = 65534.
		/// </summary>
		internal static string Trans(string source, Int16 shift)
		{
			Int32 largest = Convert.ToInt32(Char.MaxValue);
			Int32 smallest = Convert.ToInt32(Char.MinValue);

			char[] arr = source.ToCharArray();
			for (int i = 0; i < arr.Length; i++)
			{
				Int32 index = Convert.ToInt32(arr[i]) + shift;
				if (index > largest)
				{
					index -= largest;
				}
				else if (index < smallest)
				{
					index += largest;
				}
				arr[i] = Convert.ToChar(index);
			}

			return new string(arr);
		}
	}	
}
