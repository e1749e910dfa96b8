using EntityTypes.CommandApiTypes;

using Entities.Persistence.Serializer;

using Serilog;
using StudioRuntimes.CommandAPI.Commands;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

using Entities.Abstractions.Helper;

using SimpleHttpServer;
using SimpleHttpServer.Models;

namespace StudioRuntimes.CommandAPI
{
	public class CommandAPIServer : IDisposable
	{
		private static readonly ILogger s_logger = Logger.GetLogger<CommandAPIServer>();

		/// <summary>
		/// Sent back as the version text in the OK and bad-request bodies.
		/// </summary>
		public const string VERSION = "v2";
		public const int COMMAND_API_DEFAULT_PORT = 14053;
		public const string API_KEY = "1234";

		/// <summary>
		/// Null until Start runs, and reset to null by Dispose.
		/// </summary>
		private HttpServer _server = null;

		private string _apiKey = null;

		public Dictionary<string, CommandAPIGenericCommand> Commands { get; private set; } = new Dictionary<string, CommandAPIGenericCommand>();

		private readonly JsonDataSerializer _assetSerializer = new();

		private CancellationToken _token = CancellationToken.None;


		/// <summary>
		/// Constructor
		/// </summary>
		public CommandAPIServer(CancellationToken token)
		{
			_token = token;
		}

		/// <summary>
		/// Constructor, used for tests
		/// </summary>
		/// <param name="serializer"></param>
		public CommandAPIServer(JsonDataSerializer serializer, CancellationToken token) : this(token)
		{
			_assetSerializer = serializer;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="serializer"></param>
		public CommandAPIServer(JsonDataSerializer serializer)
        {
			_assetSerializer = serializer;
		}

		/// <summary>
		/// Needed for test
		/// </summary>
		public CommandAPIServer()
		{ }

		/// <summary>
		/// Dispose
		/// </summary>
		public void Dispose()
		{
			Stop();
			_server?.Dispose();

			// After disposal the expected key reverts to the built-in constant, not to the key
			// last passed to Start.
			_apiKey = API_KEY;
			
			Commands.Clear();
			_server = null;
		}

		/// <summary>
		/// Start the command API server
		/// </summary>
		public void Start(string apiKey, CancellationToken token)
		{
			_token = token;
			// Always uses the default port; use the other overload to pick a port.
			Start(apiKey, COMMAND_API_DEFAULT_PORT);
		}

		/// <summary>
		/// Start the command API server
		/// </summary>
		public void Start(string apiKey, int port = COMMAND_API_DEFAULT_PORT, string assetPath = "")
		{
			_apiKey = apiKey;

			// Ports outside 0 to 65535 are logged and replaced with the default, so Start still
			// listens.
			if (port < 0 || port > 0xFFFF)
			{
				s_logger.Error($"Port provided {port} is outside the range!!!");
				port = COMMAND_API_DEFAULT_PORT;
			}

			// Inline method pointer
			_server = new HttpServer(port, CreateRoutes((request)=>OnRequest(request)));
			
			// Listen runs on a pool thread, so Start returns at once.
			ThreadPool.QueueUserWorkItem((o) => _server.Listen());
		}

		/// <summary>
		/// Stop the command API server
		/// </summary>
		public void Stop()
		{
			// Stopping drops every registered command without calling Dispose on it, unlike
			// RemoveCommand.
			Commands.Clear();

			_server?.Stop();
		}

		/// <summary>
		/// Adds a command to the dictionary of command by path
		/// </summary>
		public bool AddCommand(string path, CommandAPIGenericCommand command)
		{
			// The first registration for a path wins; a duplicate is logged and returns false.
			if (!Commands.ContainsKey(path))
			{
				Commands.Add(path, command);
				return true;
			}

			s_logger.Warning($"Command path: {path} already exists in commands dictionary");
			return false;
		}

		/// <summary>
		/// Removes the command to the dictionary of command by path
		/// </summary>
		public void RemoveCommand(string path)
		{
			if (Commands.TryGetValue(path, out var command))
			{
				// The command is disposed before it leaves the dictionary, so the caller must not
				// reuse it.
				command.Dispose();
				Commands.Remove(path);
			}
		}


		/// <summary>
		/// Handle requests incoming
		/// </summary>
		private HttpResponse OnRequest(HttpRequest request)
		{
			// Check if the endpoint has file extension, which may be due to having an hyperlink
			var endpoint = request.Url;

			if (endpoint.Contains("file://"))
				endpoint = endpoint.Replace("file://", "");

			// Remove ending / if there is any at the end of the endpoint
			endpoint = endpoint.TrimEnd('/');

			// Example: "/v2/KEY/playback" splits into "", "v2", "KEY", "playback"; index 1 is the
			// version and index 2 the key.
			var splitted = endpoint.Split('/');

			// Second string must be the version in the currente CommandAPI type
			if (!(splitted.Length >= 3 && IsSupportedVersion(splitted[1])) || // not supported version
				(splitted[2] != _apiKey))
			{
				// A wrong version or key gets the same 406 response, and the rejected endpoint is
				// logged.
				return SendBadRequest(endpoint);
			}

			// Proceed cutting the endpoint until we get the command string, building the concatenated path
			if (splitted.Length > 3)
			{
				var concatenated = new StringBuilder("");
				for (int i = 3; i < splitted.Length; i++)
					concatenated.Append($"{splitted[i]}/");

				// Segments after the key are joined again, e.g. "a/b" from "/v2/KEY/a/b", and that
				// path is the dictionary key.
				return ExecuteCommandOnPath(concatenated.ToString().Substring(0, concatenated.Length - 1), request.Content);
			}

			// If there is no command, return OK
			return SendOk();
		}

		private HttpResponse ExecuteCommandOnPath(string concatenated, string content)
		{
			ResponseMessage response = null;

			if (Commands.ContainsKey(concatenated))
			{
				// This blocks the request thread until the command's task completes.
				response = Commands[concatenated].ExecuteCommand(content).Result;
			}

			// An unknown path or a null response both return 406 with a null body message.
			HttpStatusCode status = HttpStatusCode.NotAcceptable;
			if (response != null)
			{
				if (response.response_code == CommandApiResponseCodes.NoError)
					status = HttpStatusCode.OK;
				// AlreadyCalibrating still counts as HTTP 200; any other code becomes 406.
				if (response.response_code == CommandApiResponseCodes.AlreadyCalibrating)
					status = HttpStatusCode.OK;
			}

			return GenerateJsonResponse((int)status, Enum.GetName(typeof(HttpStatusCode), status), response);
		}

		private HttpResponse SendOk()
		{
			var play = ResponseMessage.Create(CommandApiResponseCodes.NoError, VERSION);
			return GenerateJsonResponse((int)HttpStatusCode.OK, $"{HttpStatusCode.OK}", play);
		}

		private HttpResponse SendBadRequest(string requestEndpoint)
		{
			s_logger.Warning(" Bad Request arrived: " + requestEndpoint);

			var play = ResponseMessage.Create(CommandApiResponseCodes.RequestNotAccepted, VERSION);
			return GenerateJsonResponse((int)HttpStatusCode.NotAcceptable, $"{HttpStatusCode.NotAcceptable}", play );
		}

		private HttpResponse GenerateJsonResponse(int code, string reasonPhrase, ResponseMessage message)
		{
			// The CORS headers allow any origin and header, so browser tools can call the API.
			var headers = new Dictionary<string, string>()
			{
				{"Content-Type", "application/json"},
				{"Access-Control-Allow-Headers", "*"},
				{"Access-Control-Allow-Origin", "*"},
				{"Access-Control-Allow-Methods", "POST, GET"}
			};

			var response = new HttpResponse
			{
				Content = _assetSerializer.Serialize(message),
				StatusCode = $"{code}",
				ReasonPhrase = reasonPhrase,
				Headers = headers,
			};

			return response;
		}

		private static bool IsSupportedVersion(string version)
		{
			// Matching is exact against the lower-cased enum names, so "V2" fails the check.
			version = version.Trim('/');

			// Parse supported versions
			foreach (var supportedVersion in Enum.GetNames(typeof(SupportedVersions)))
			{
				// Return if version contained in supported version names
				if (version == supportedVersion.ToLowerInvariant())
					return true;
			}

			return false;
		}

		private static List<Route> CreateRoutes(Func<HttpRequest, HttpResponse> handleRequest)
		{
			var routes = new List<Route>
			{
				new Route()
				{
					Name = "GetHandler",
					UrlRegex = @"/*$",
					Method = "GET",
					Callable = (HttpRequest request) => handleRequest(request)
				},
				new Route()
				{
					Name = "PostHandler",
					UrlRegex = @"/*$",
					Method = "POST",
					Callable = (HttpRequest request) => handleRequest(request)
				},
				new()
				{
					Name = "PostHandler",
					UrlRegex = @"/*$",
					Method = "OPTIONS",
					Callable = (HttpRequest request) => handleRequest(request)
				}
			};

			return routes;
		}

	}
}
