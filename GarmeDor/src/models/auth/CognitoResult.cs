namespace GarmeDor.models.auth
{
    /// <summary>
    /// Outcome of a sign-in service call, as Authentication maps the service's answers.
    /// </summary>
    public enum CognitoResult
    {
        Success,
        InvalidInput,
        UnknownError,
        UserAlreadyExists,
        InvalidPassword,
        UserNotFound,
        NotAuthorized,
        UserNotConfirmed,
        UserAlreadyConfirmed,
        IncorrectVerificationCode,
        Timeout,
        ConnectionLoss,
        WrongEmailAddress,
        TooManyWrongPasswordAttempts,
        TimedOut,
        Cancelled,
        Error,
        NEW_PASSWORD,
        WRONG_PASSWORD
    }
}
