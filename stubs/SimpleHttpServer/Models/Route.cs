// Stands in for the outside SimpleHttpServer library's Route: a request whose method matches and
// whose URL matches UrlRegex is answered by Callable.
using System;

namespace SimpleHttpServer.Models
{
    public class Route
    {
        public string Name { get; set; }
        public string UrlRegex { get; set; }
        public string Method { get; set; }
        public Func<HttpRequest, HttpResponse> Callable { get; set; }
    }
}
