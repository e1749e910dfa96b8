/*
 * Request token state returned by CreateRequestToken and pushed by OnTokenChange.
 */
namespace GarmeDor.models
{
    public class RmpRequestTokenInfo
    {
        public string request_id;
        public string client_id;
        public string client_token;
        public string request_status;
    }
}
