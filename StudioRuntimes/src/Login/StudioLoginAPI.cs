/*
 * Login service variant that lets a stored session count as signed in while the service cannot be
 * reached.
 */
using Serilog;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login.Persistence;
using StudioRuntimes.Managers;
using System.Threading.Tasks;

namespace StudioRuntimes.Login
{
	public class StudioLoginAPI : LoginAPI
	{
		public StudioLoginAPI(
			ILogger logger,
			GarmeDor.models.auth.AuthEnvironment environment,
			ILoginPersistence loginPersistence,
			ITeamPersistence localTeamPersistence,
			IInternetConnectivityManager connectivityManager) : 
				base(logger, environment, loginPersistence,
					localTeamPersistence, connectivityManager)
		{
		}

		protected override async Task<BeldaRel.Auth.SignInResult> SignInWithRefreshTokenInternal()
		{
			var signInResult = await base.SignInWithRefreshTokenInternal();
			// A timeout (always returned when there is no connectivity) with an unexpired session
			// becomes SUCCESS if the offline window is valid. Otherwise the timeout result stands
			// and the expiry event has fired.
			if (signInResult == BeldaRel.Auth.SignInResult.CALLBACK_TIMEOUT && auth.SessionIsNotExpired())
			{
				var isValid = IsValidForLastSelectedTeam();
				return isValid ? BeldaRel.Auth.SignInResult.SUCCESS : signInResult;
			}
			return signInResult;
		}
	}
}
