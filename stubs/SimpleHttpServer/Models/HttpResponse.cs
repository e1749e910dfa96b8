// Stands in for the outside SimpleHttpServer library's HttpResponse: what a route answers.
using System.Collections.Generic;

namespace SimpleHttpServer.Models
{
    public class HttpResponse
    {
        public string StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public byte[] Content { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }
}
