// Stands in for the outside SimpleHttpServer library's HttpRequest: the request handed to a route.
using System.Collections.Generic;

namespace SimpleHttpServer.Models
{
    public class HttpRequest
    {
        public string Method { get; set; }
        /// <summary>
        /// The path and query as sent, e.g. "/v2/1234/recording/start".
        /// </summary>
        public string Url { get; set; }
        public string Content { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }
}
