// Stands in for the maker's GarmeDorUtil library (HTTP response check used by the scene
// persistence's gzip transfers).
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarmeDorUtil
{
    public static class HttpWebResponseExtensions
    {
        /// <summary>
        /// Throws HttpRequestException unless the status is 2xx.
        /// </summary>
        public static Task EnsureSuccessStatusCode(this HttpWebResponse response)
        {
            var status = (int)response.StatusCode;
            if (status < 200 || status > 299)
                throw new HttpRequestException($"{response.ResponseUri} answered {status} {response.StatusDescription}", null, response.StatusCode);
            return Task.CompletedTask;
        }
    }
}
