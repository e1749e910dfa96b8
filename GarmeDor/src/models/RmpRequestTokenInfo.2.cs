/*
 * Token bundle for a sign-in request: access, refresh and id tokens, client id, user identity
 * fields, integer timestamps and a time to live.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GarmeDor.models
{
    public class RmpRequestTokenInfo
    {
        public string request_id {get;set;}
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string id_token { get; set; }
        public string client_id { get; set; }
        public int created_at { get; set; }
        public int last_modified { get; set; }
        /// <summary>
        /// The username is held as a UserId value object.
        /// </summary>
        public ValueObjects.UserId username { get; set; }
        public string email {get;set;}
        public string given_name {get;set;}
        public string family_name {get;set;}
        public int timeToLive {get;set;}


    }
}
