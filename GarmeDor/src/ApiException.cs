using System;

namespace GarmeDor
{
    /// <summary>
    /// A backend call that failed with a known result, classified from the GraphQL error message.
    /// </summary>
    public class ApiException : Exception
    {
        public enum ApiResult
        {
            UNKNOWN_ERROR,
            NOT_AUTHORIZED,
            INTERNAL_SERVER_ERROR,
            RESPONSE_PARSING_ERROR,
            TEAM_NOT_FOUND,
            USER_NOT_FOUND,
            PROJECT_NOT_FOUND,
            SCENE_NOT_FOUND,
            ASSET_NOT_FOUND,
            COLLECTION_NOT_FOUND,
            INVOKE_DEVICE_FAILED_CONDITION,
            DEVICE_ACCESS_NOT_FOUND,
            DEVICE_NOT_FOUND_FOR_TEAM
        }

        public ApiResult Result { get; }

        /// <summary>
        /// HTTP status of the failed call: 403 for NOT_AUTHORIZED, 404 for the not-found results,
        /// 500 otherwise.
        /// </summary>
        public int StatusCode => Result switch
        {
            ApiResult.NOT_AUTHORIZED => 403,
            ApiResult.TEAM_NOT_FOUND or ApiResult.USER_NOT_FOUND or ApiResult.PROJECT_NOT_FOUND or ApiResult.SCENE_NOT_FOUND
                or ApiResult.ASSET_NOT_FOUND or ApiResult.COLLECTION_NOT_FOUND or ApiResult.DEVICE_ACCESS_NOT_FOUND
                or ApiResult.DEVICE_NOT_FOUND_FOR_TEAM => 404,
            _ => 500
        };

        public ApiException(ApiResult result, string message = null, Exception innerException = null)
            : base(message ?? result.ToString(), innerException)
        {
            Result = result;
        }
    }
}
