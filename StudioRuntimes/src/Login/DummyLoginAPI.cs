using System;
using System.Threading.Tasks;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.Login
{
	public class DummyLoginAPI : ILoginAPI
	{
		public event EventHandler<StudioUser> onUserLoginSuccess;
		public event EventHandler<string> onUserLoginFail;
		public event EventHandler<StudioUser> onUserLogout;
		public event EventHandler onSessionTokenExpired;
		public event EventHandler onUserTokensUpdated;
		public event EventHandler onOfflineLicenseExpired;

		public StudioUser user { get; private set; }
		public UserSession userSession { get; private set; }

		public byte[] userAvatar { get; }
		public bool isSignedIn { get; private set; }
		/// <summary>
		/// Returns the current time on every read, so any expiry computed from it keeps moving
		/// forward.
		/// </summary>
		public DateTime AuthIssuedAt => DateTime.UtcNow;

		/// <summary>
		/// Every dummy user is built from this record. Its user_id is generated once per instance,
		/// so repeated sign-ins on the same instance reuse the same id.
		/// </summary>
		private readonly RmpUser _rmpUser = new RmpUser() {
			email = "offline-test@studio.example",
			user_id = UserId.New(),
			role = "OWNER"
		};

		public void Dispose()
		{
			// Disposing signs out, so subscribers still receive onUserLogout.
			SignOut();
		}

		public Task<bool> SignIn(string username, string password)
		{
			CreateDummyUser();
			return Task.FromResult(true);
		}

		public Task<bool> SignInWithBrowser()
		{
			CreateDummyUser();
			return Task.FromResult(true);
		}

		public Task<bool> SignInWithRefreshToken()
		{
			CreateDummyUser();
			return Task.FromResult(true);
		}

		private void CreateDummyUser()
		{
			// Each call creates a new user and session and raises onUserLoginSuccess again, even
			// when a user is already signed in.
			user = new StudioUser(_rmpUser);
			userSession = new UserSession
			{
				accessToken = Guid.NewGuid().ToString(),
				analyticsConsent = ConsentState.Accepted,
				givenName = user.firstName,
				userId = user.userId,
				email = user.email,
			};
			isSignedIn = true;
			onUserLoginSuccess?.Invoke(this, user);
		}

		public void SignOut()
		{
			// The previous user, which may be null, is kept so it can be passed to onUserLogout
			// after the property is cleared.
			var loggedOutUser = user;
			user = null;
			onUserLogout?.Invoke(this, loggedOutUser);
		}

		public Task SetUserRole(RmpUserRole userRole)
		{
			return Task.CompletedTask;
		}

		public Task SetUserAvatar(byte[] buffer)
		{
			return Task.CompletedTask;
		}
	}
}
