/*
 * Declares sign-in for the runtime: by username and password, by refresh token or through a
 * browser, each returning a bool, plus sign-out, setting role and avatar, and events for login
 * outcome, logout, expired session tokens, updated tokens and an expired offline license.
 */
using System;
using System.Threading.Tasks;
using BeldaRel.models;
using GarmeDor.models;
using GarmeDor.models.auth;

namespace StudioRuntimes.Login
{
	public interface ILoginAPI : IDisposable
	{
		event EventHandler<StudioUser> onUserLoginSuccess;
		event EventHandler<string> onUserLoginFail;
		event EventHandler<StudioUser> onUserLogout;
		event EventHandler onSessionTokenExpired;
		event EventHandler onUserTokensUpdated;
		event EventHandler onOfflineLicenseExpired;

		StudioUser user { get; }
		UserSession userSession { get; }
		byte[] userAvatar { get; }
		DateTime AuthIssuedAt { get; }
		bool isSignedIn { get; }

		Task<bool> SignIn(string username, string password);
		Task<bool> SignInWithRefreshToken();
		Task<bool> SignInWithBrowser();
		void SignOut();
		Task SetUserRole(RmpUserRole userRole);
		Task SetUserAvatar(byte[] buffer);
	}
}
