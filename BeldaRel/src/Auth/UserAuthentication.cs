/*
 * Wraps a server authentication object and turns its CognitoResult outcomes into SignInResult
 * values, while holding the current UserSession. There are three sign-in paths: email and
 * password, refresh token (tried only while the stored session has not expired) and browser SSO.
 * All three pass through HandleSignInResult, which copies the server object's Session into
 * userSession only on success. A saved session can be restored with SetUserSession before calling
 * SignInRefreshToken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GarmeDor;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using Serilog;


namespace BeldaRel.Auth {
    /// <summary>
    /// The upper-case members are aliases that share values with the mixed-case ones, so SUCCESS
    /// equals Success (0). InvalidCredentials gets 2 by implicit numbering after
    /// SessionInvalidOrExpired (1).
    /// </summary>
    public enum SignInResult {
        Success = 0,
        SessionInvalidOrExpired = 1,
        InvalidCredentials,
        Timeout,
        Cancelled,
        UnknownError,
        SUCCESS = Success,
        SESSION_EXPIRED = SessionInvalidOrExpired,
        INVALID_CREDENTIALS = InvalidCredentials,
        CALLBACK_TIMEOUT = Timeout,
        CANCELLED = Cancelled,
        ERROR_OTHER = UnknownError
    }

    public class UserAuthentication {
        /// <summary>
        /// Starts as an empty UserSession, so HasUserSession is false until a session with a userId
        /// is set.
        /// </summary>
        public UserSession userSession { get; private set; } = new UserSession();

        private readonly Authentication _serverAuth;
        private ILogger _logger;

        public UserAuthentication(ILogger logger, AuthEnvironment environment) {
            _logger = logger.ForContext<UserAuthentication>();
            _serverAuth = new Authentication(logger, environment);
        }

        public void SetUserSession(UserSession userSession) {
            this.userSession = userSession;
        }

        /// <summary>
        /// Whether a session exists is judged by userId alone; no other field is checked.
        /// </summary>
        public bool HasUserSession() => userSession.userId != null;

        public bool SessionIsNotExpired() {
            // With no userId this returns false without reading the clock; otherwise the session
            // counts as live until refreshExpirationTime, compared in UTC.
            return HasUserSession() && DateTime.UtcNow < userSession.refreshExpirationTime;
        }

        public async Task<SignInResult> SignIn(string email, string password, CancellationToken ct = default) {
            CognitoResult result = await _serverAuth.SignIn(email, password, ct);

            return HandleSignInResult(result);
        }

        public async Task<SignInResult> SignInRefreshToken() {
            if (SessionIsNotExpired()) {
                // The stored session is handed to the server object before the refresh call, and
                // that call is then given the same session's userId and refreshToken.
                _serverAuth.SetSession(userSession);
                CognitoResult result =
                    await _serverAuth.SignInRefreshToken(userSession.userId, userSession.refreshToken, CancellationToken.None);
                return HandleSignInResult(result);
            }

            // No server call is made when the session is missing or past its refresh expiration.
            return SignInResult.SessionInvalidOrExpired;
        }

        public async Task<SignInResult> SignInWithBrowser() {
            _logger.Information($"trying to call signInSSO method to obtain result and session..");
            (CognitoResult result, UserSession session) = await _serverAuth.SignInSSO();

            // A non-null SSO session is handed to the server object; userSession itself changes
            // only in HandleSignInResult, and only on Success.
            if (session != null) {
                _serverAuth.SetSession(session);
            } else {
                _logger.Error("could not set user session..");
            }

            return HandleSignInResult(result);
        }

        public void SignOut() {
            // Only the server object is signed out; userSession is not cleared here, so
            // HasUserSession can stay true afterwards.
            _serverAuth.SignOut();
        }


        /// <summary>
        /// Only Success replaces userSession; every failure leaves the previous session in place.
        /// Wrong or unknown email, too many attempts, a new-password request and a wrong or refused
        /// password all map to InvalidCredentials.
        /// </summary>
        private SignInResult HandleSignInResult(CognitoResult cogResult) {
            switch (cogResult) {
                case CognitoResult.Success:
                    userSession = _serverAuth.Session;
                    return SignInResult.Success;

                case CognitoResult.UserNotFound:
                case CognitoResult.WrongEmailAddress:
                    return SignInResult.InvalidCredentials;
                case CognitoResult.TooManyWrongPasswordAttempts:
                    return SignInResult.InvalidCredentials;
                case CognitoResult.Timeout:
                case CognitoResult.TimedOut:
                    return SignInResult.Timeout;
                case CognitoResult.Cancelled:
                    return SignInResult.Cancelled;
                case CognitoResult.Error:
                    return SignInResult.UnknownError;
                case CognitoResult.NEW_PASSWORD:
                    return SignInResult.InvalidCredentials;
                case CognitoResult.NotAuthorized:
                case CognitoResult.WRONG_PASSWORD:
                    return SignInResult.InvalidCredentials;
                // Any CognitoResult value not listed above falls back to UnknownError.
                default:
                    return SignInResult.UnknownError;
            }
        }
    }
}
