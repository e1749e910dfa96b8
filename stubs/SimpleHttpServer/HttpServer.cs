// Stands in for the outside SimpleHttpServer library's HttpServer: serves the given routes over
// HTTP on 127.0.0.1 at the given port. The listener starts with the server, so the port answers
// once it is made; Listen serves it and blocks until Stop or Dispose.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SimpleHttpServer.Models;

namespace SimpleHttpServer
{
    public class HttpServer : IDisposable
    {
        public int Port { get; }

        private readonly List<Route> _routes;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();

        public HttpServer(int port, List<Route> routes)
        {
            Port = port;
            _routes = routes ?? new List<Route>();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            // Throws if the port cannot be bound.
            _listener.Start();
        }

        /// <summary>
        /// Returns at once if Stop came first.
        /// </summary>
        public void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    break; // stopped
                }

                // Each request runs on a pool task here, where the library starts a new thread for
                // each accepted connection.
                Task.Run(() => Handle(context));
            }
        }

        /// <summary>
        /// Stop and Dispose exist only in this stub; the library's Listen loops with no way to end
        /// it.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_listener.IsListening) _listener.Stop();
            }
        }

        public void Dispose()
        {
            Stop();
            lock (_lock) _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = ReadRequest(context.Request);
                var route = _routes.FirstOrDefault(r =>
                    string.Equals(r.Method, request.Method, StringComparison.OrdinalIgnoreCase) &&
                    Regex.IsMatch(request.Url, r.UrlRegex ?? string.Empty));

                var result = route != null ? route.Callable(request) : new HttpResponse
                {
                    StatusCode = "404",
                    ReasonPhrase = "Not Found",
                    Content = Encoding.UTF8.GetBytes("Not Found"),
                };

                Write(response, result);
            }
            catch (Exception ex)
            {
                Write(response, new HttpResponse
                {
                    StatusCode = "500",
                    ReasonPhrase = "Internal Server Error",
                    Content = Encoding.UTF8.GetBytes(ex.Message),
                });
            }
        }

        private static HttpRequest ReadRequest(HttpListenerRequest listenerRequest)
        {
            string content = string.Empty;
            if (listenerRequest.HasEntityBody)
            {
                using var reader = new StreamReader(listenerRequest.InputStream, listenerRequest.ContentEncoding ?? Encoding.UTF8);
                content = reader.ReadToEnd();
            }

            var request = new HttpRequest
            {
                Method = listenerRequest.HttpMethod,
                Url = listenerRequest.RawUrl,
                Content = content,
            };
            foreach (string key in listenerRequest.Headers.AllKeys)
                request.Headers[key] = listenerRequest.Headers[key];
            return request;
        }

        private static void Write(HttpListenerResponse response, HttpResponse result)
        {
            try
            {
                response.StatusCode = int.TryParse(result.StatusCode, out var code) ? code : 200;
                if (!string.IsNullOrEmpty(result.ReasonPhrase)) response.StatusDescription = result.ReasonPhrase;
                if (result.Headers != null)
                {
                    foreach (var header in result.Headers)
                    {
                        if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = header.Value;
                        else response.Headers[header.Key] = header.Value;
                    }
                }

                var body = result.Content ?? Array.Empty<byte>();
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            finally
            {
                response.Close();
            }
        }
    }
}
