/*
 * Keeps a user signed in against an authentication service. Sign-in by credentials, browser or
 * stored refresh token all pass their result to HandleSignInResult, which persists the session,
 * raises events, and on the first success builds the user and starts a detached refresh loop. The
 * loop refreshes the token every interval. It tolerates timeouts while the offline window, which
 * is the JWT iat claim plus the selected team's offline duration, still holds; other failures
 * clear isSignedIn and end the loop. A generation counter makes older loops exit, and a shared
 * cancellation source lets Dispose stop them.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login.Persistence;
using StudioRuntimes.Managers;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Entities.Helper;
using BeldaRel.models;

namespace StudioRuntimes.Login
{
	public class LoginAPI : ILoginAPI
	{
		/// <summary>
		/// This is 3000 seconds (50 minutes). It is the refresh delay (3,000,000 ms) and also the
		/// offline window until a team-specific duration is loaded.
		/// </summary>
		private const int REFRESH_TOKEN_INTERVAL_SECONDS = 50 * 60;
		
		private readonly ILogger _logger;
		private readonly IInternetConnectivityManager _connectivityManager;

		public event EventHandler<StudioUser> onUserLoginSuccess;
		public event EventHandler<string> onUserLoginFail;
		public event EventHandler<StudioUser> onUserLogout;
		public event EventHandler onSessionTokenExpired;
		public event EventHandler onUserTokensUpdated;
		public event EventHandler onOfflineLicenseExpired;

		public StudioUser user { get; private set; }

		public GarmeDor.models.auth.UserSession userSession => loginPersistence.userSession;
		public byte[] userAvatar => loginPersistence.userAvatar;
		public DateTime AuthIssuedAt => _authIssuedAt;

		protected readonly ILoginPersistence loginPersistence;

		protected BeldaRel.Auth.UserAuthentication auth { get; }

		public bool isSignedIn { get; private set; } = false;

		private readonly CancellationTokenSource _refreshTokenSource = new CancellationTokenSource();
		/// <summary>
		/// Incremented on each login success. A loop keeps running only while the value it captured
		/// still matches, so starting a newer loop makes older ones exit at their next check.
		/// </summary>
		private int _refreshLoopGeneration;

		private DateTime _authIssuedAt = DateTime.UtcNow;
		private TimeSpan _offlineTimeSpan = TimeSpan.FromSeconds(REFRESH_TOKEN_INTERVAL_SECONDS);
		protected readonly ITeamPersistence localTeamPersistence;

		public LoginAPI(ILogger logger, GarmeDor.models.auth.AuthEnvironment environment, ILoginPersistence loginPersistence, ITeamPersistence localTeamPersistence, IInternetConnectivityManager connectivityManager)
		{
			_logger = logger.ForContext<LoginAPI>();
			this.loginPersistence = loginPersistence;
			this.localTeamPersistence = localTeamPersistence;
			_connectivityManager = connectivityManager;
			auth = new BeldaRel.Auth.UserAuthentication(_logger, environment);
		}

		public async Task<bool> SignIn(string username, string password)
		{
			var signInResult = await auth.SignIn(username, password);
			await HandleSignInResult(signInResult);
			return signInResult == BeldaRel.Auth.SignInResult.SUCCESS;
		}

		public async Task<bool> SignInWithRefreshToken()
		{
			var signInResult = await SignInWithRefreshTokenInternal();
			await HandleSignInResult(signInResult);
			return signInResult == BeldaRel.Auth.SignInResult.SUCCESS;
		}

		protected virtual async Task<BeldaRel.Auth.SignInResult> SignInWithRefreshTokenInternal()
		{
			// The stored session must be loaded first; an empty or whitespace access token means
			// there is nothing to refresh.
			await loginPersistence.LoadUserSession();
			if (string.IsNullOrWhiteSpace(userSession.accessToken))
			{
				return BeldaRel.Auth.SignInResult.SESSION_EXPIRED;
			}

			_authIssuedAt = GetIssuedAtDate(userSession.accessToken);
			// Must come after loading the session, because LoadOfflineTimeSpan selects the user's
			// teams by userSession.userId.
			await LoadOfflineTimeSpan();

			auth.SetUserSession(userSession);
			if (_connectivityManager.hasInternetConnectivity) {
				_logger.Information("Signing in with refresh token");
				return await auth.SignInRefreshToken();
			}
		
			// Without connectivity no request is made. StudioLoginAPI turns this result into
			// SUCCESS while the offline window holds.
			return BeldaRel.Auth.SignInResult.CALLBACK_TIMEOUT;
		}

		public async Task<bool> SignInWithBrowser()
		{
			_logger.Information("Signing in with browser");
			var signInResult = await auth.SignInWithBrowser();
			_logger.Information("Sign in result:" + signInResult.ToString());
			await HandleSignInResult(signInResult);
			return signInResult == BeldaRel.Auth.SignInResult.SUCCESS;
		}

		public void SignOut()
		{
			var loggedOutUser = user;
			auth.SignOut();
			loginPersistence.DeleteUserSession();
			user = null;
			// Clearing the flag also makes a running refresh loop exit at its next check.
			isSignedIn = false;
			onUserLogout?.Invoke(this, loggedOutUser);
		}

		public async Task SetUserRole(GarmeDor.models.RmpUserRole userRole)
		{
			// Call only while signed in; user is null before a successful sign-in and after
			// SignOut.
			user.role = userRole;
			await loginPersistence.SetUserRole(userRole);
		}

		public async Task SetUserAvatar(byte[] buffer)
		{
			user.UpdateAvatar(buffer);
			await loginPersistence.SaveUserAvatar(buffer);
		}

		public void Dispose()
		{
			// Cancelling aborts any pending refresh delay. The source is never recreated, so a
			// loop started after this exits at its first delay.
			_refreshTokenSource.Cancel();
		}

		protected bool IsValidForLastSelectedTeam()
		{
			// Checks the token held by auth, not the persisted copy. An expired result also raises
			// onOfflineLicenseExpired.
			var invalid = IsOfflineExpired(auth.userSession.accessToken, _offlineTimeSpan);
			if (invalid) {
				onOfflineLicenseExpired?.Invoke(this, EventArgs.Empty);
			}
			return !invalid;
		}

		private async Task LoadOfflineTimeSpan()
		{
			// With no team persistence, no selected team, or no extra info for that team, the
			// current span (50 minutes by default) is kept.
			if (localTeamPersistence == null) return;
			
			localTeamPersistence.SetLoggedInUser(userSession.userId);
			await localTeamPersistence.LoadTeams();

			if(localTeamPersistence.selectedTeamId == null) return;
				
			var extraInfo = localTeamPersistence.FindTeamExtraInfos(localTeamPersistence.selectedTeamId);
			if (extraInfo != null) _offlineTimeSpan = extraInfo.OfflineDuration;
		}

		protected async Task HandleSignInResult(BeldaRel.Auth.SignInResult result)
		{
			string message = "";
			switch (result)
			{
				case BeldaRel.Auth.SignInResult.SUCCESS:
					// Persisting first keeps storage and AuthIssuedAt current on every success,
					// including repeated successes while already signed in.
					await UpdateUserSession(auth.userSession);
					if (!isSignedIn)
					{
						// The flag must be true before OnLoginSuccess, because the refresh loop it
						// starts reads isSignedIn synchronously on entry and would otherwise exit
						// at once.
						isSignedIn = true;
						await OnLoginSuccess();
					}
					break;
				case BeldaRel.Auth.SignInResult.SESSION_EXPIRED:
					onSessionTokenExpired?.Invoke(this, EventArgs.Empty);
					break;
				case BeldaRel.Auth.SignInResult.INVALID_CREDENTIALS:
					message = "Invalid username and/or password";
					onUserLoginFail?.Invoke(this, message);
					break;
				case BeldaRel.Auth.SignInResult.CALLBACK_TIMEOUT:
					message = "The server timed out waiting for response";
					onUserLoginFail?.Invoke(this, message);
					break;
				case BeldaRel.Auth.SignInResult.CANCELLED:
					message = "Sign-in cancelled";
					onUserLoginFail?.Invoke(this, message);
					break;
				case BeldaRel.Auth.SignInResult.ERROR_OTHER:
				default:
					message = "An unknown error occurred";
					onUserLoginFail?.Invoke(this, message);
					break;
			}
			// Any result other than SUCCESS clears isSignedIn, which ends a running refresh loop
			// at its next check.
			isSignedIn = result == BeldaRel.Auth.SignInResult.SUCCESS;
		}
		
		private async Task AutoRefreshSignInTokenEveryInterval()
		{
			var generation = _refreshLoopGeneration;
			while (isSignedIn && generation == _refreshLoopGeneration)
			{
				try
				{
					await Task.Delay(REFRESH_TOKEN_INTERVAL_SECONDS * 1000, _refreshTokenSource.Token);
				}
				catch
				{
					// Task.Delay throws once the token is cancelled, and that ends the loop.
					break;
				}

				// Checked again after the wait, because a sign-out or a newer login may have
				// happened during it.
				if (!isSignedIn || generation != _refreshLoopGeneration)
				{
					break;
				}

				var result = await auth.SignInRefreshToken();
				if (result != BeldaRel.Auth.SignInResult.SUCCESS)
				{
					// A timeout is tolerated while both the session and the offline window are
					// valid; the loop just waits another interval. Other failures, or a timeout
					// outside those limits, go through HandleSignInResult, which clears
					// isSignedIn.
					if (result == BeldaRel.Auth.SignInResult.CALLBACK_TIMEOUT && auth.SessionIsNotExpired() && IsValidForLastSelectedTeam())
					{
						continue;
					}
					await HandleSignInResult(result);
				}
				else
				{
					await UpdateUserSession(auth.userSession);
					onUserTokensUpdated?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private Task OnLoginSuccess()
		{
			user = new StudioUser(auth.userSession);
			user.UpdateAvatar(loginPersistence.userAvatar);

			// The loop runs detached; it stops when isSignedIn turns false, a newer loop starts, or
			// Dispose cancels the token.
			_refreshLoopGeneration++;
			TaskHelper.FireAndForgetExecute(AutoRefreshSignInTokenEveryInterval());
			onUserLoginSuccess?.Invoke(this, user);

			return Task.CompletedTask;
		}

		private async Task UpdateUserSession(GarmeDor.models.auth.UserSession userSession)
		{
			await loginPersistence.SaveUserSession(userSession);
			_authIssuedAt = GetIssuedAtDate(userSession.accessToken);
		}

		private bool IsOfflineExpired(string authToken, TimeSpan timeSpan)
		{
			if (string.IsNullOrWhiteSpace(authToken)) return true;
			// Example: with the default 50-minute span, a token whose iat is 12:00 UTC counts as
			// expired from just after 12:50 UTC.
			return DateTime.UtcNow > GetIssuedAtDate(authToken).Add(timeSpan);
		}

		private DateTime GetIssuedAtDate(string authToken)
		{
			var payloadJson = ParsePayloadFromJWT(authToken);
			// Reads the iat claim as Unix seconds and converts it to UTC; a payload that is not
			// valid JSON throws here.
			var issuedAt = DateTimeOffset.FromUnixTimeSeconds(JObject.Parse(payloadJson).Value<long>("iat")).UtcDateTime;
			return issuedAt;
		}

		private string ParsePayloadFromJWT(string token)
		{
			string[] parts = token.Split('.');
			// A token with no dot has no payload segment.
			if (parts.Length <= 1)
				throw new InvalidOperationException("Not a valid token.");

			return Base64DecodeToString(parts[1]);
		}

		private static string Base64DecodeToString(string value)
		{
			// JWT segments use base64url, so '-' and '_' are mapped back to standard base64 and
			// the stripped padding is restored. A 22-character segment gets '==', a 23-character
			// one gets '=', and a remainder of 1 can never be valid.
			var newValue = value.Replace("-", "+")
				.Replace("_", "/");

			switch (newValue.Length % 4)
			{
				case 0: break;
				case 2: newValue += "=="; break;
				case 3: newValue += "="; break;
				default: throw new Exception("Not a legal base64 string!");
			}

			var data = Convert.FromBase64String(newValue);
			return Encoding.UTF8.GetString(data);
		}
	}
}
