/*
 * Shared xUnit fixture for the backend tests. The constructor writes a users file and a data file
 * into a fresh temp folder and starts BackendServer.Server with them on a free loopback TCP port.
 * It then writes a settings file pointing Urls.LocalBackend at that server and loads it. Tests
 * reuse its logger, sign-in and client helpers, and Dispose stops the server and deletes the
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GarmeDor;
using GarmeDor.models.auth;
using Jalvorix.Configuration;
using Newtonsoft.Json.Linq;
using Serilog;
using Xunit;

namespace Program.Tests.GarmeDor
{
    /// <summary>
    /// Starts the backend stand-in on a free port of 127.0.0.1 with one user and two incidents, and
    /// points the Urls.LocalBackend setting at it.
    /// </summary>
    public sealed class BackendFixture : IDisposable
    {
        /// <summary>
        /// Credentials and id of the single user written to users.json; tests sign in with them and
        /// compare the session's user id.
        /// </summary>
        public const string Email = "ada@studio.example";
        public const string Password = "correct-horse-9";
        public const string UserId = "6f1c2d3e-0000-4000-8000-00000000000a";

        public BackendServer.Server Server { get; }
        /// <summary>
        /// No sinks are configured, so log events go nowhere.
        /// </summary>
        public ILogger Logger { get; } = new LoggerConfiguration().CreateLogger();
        /// <summary>
        /// A new Guid per fixture keeps separate runs from sharing files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "garmedor-tests-" + Guid.NewGuid());
        private readonly string _settings;

        public BackendFixture()
        {
            Directory.CreateDirectory(_folder);
            var users = Path.Combine(_folder, "users.json");
            File.WriteAllText(users, new JArray(new JObject
            {
                ["username"] = UserId, ["email"] = Email, ["password"] = Password, ["given_name"] = "Ada", ["confirmed"] = true
            }).ToString());
            var data = Path.Combine(_folder, "data.json");
            File.WriteAllText(data, new JObject
            {
                ["incidents"] = new JArray(
                    new JObject { ["id"] = "inc-1", ["title"] = "Slow uploads", ["severity"] = "Major", ["state"] = "Investigating", ["created_at"] = 100 },
                    new JObject { ["id"] = "inc-2", ["title"] = "Resolved outage", ["severity"] = "None", ["state"] = "Resolved", ["created_at"] = 50 })
            }.ToString());

            // FreePort releases the port before returning, and the server binds it afterwards.
            var port = Loopback.FreePort(SocketType.Stream);
            Server = new BackendServer.Server(port, users, data).Start();

            _settings = Path.Combine(_folder, "settings.json");
            File.WriteAllText(_settings, new JObject { ["Urls"] = new JObject { ["LocalBackend"] = Server.BaseUrl } }.ToString());
            UseSettings();
        }

        /// <summary>
        /// Loads this fixture's settings again, in case another test loaded its own meanwhile.
        /// </summary>
        public BackendFixture UseSettings()
        {
            SettingsManager.Load(_settings);
            return this;
        }

        public async Task<UserSession> SignInAsync()
        {
            var auth = new Authentication(Logger, AuthEnvironment.Production);
            Assert.Equal(CognitoResult.Success, await auth.SignIn(Email, Password, CancellationToken.None));
            return auth.Session;
        }

        public T Client<T>(T client, UserSession session) where T : AppSyncClient
        {
            // Sets the header on the given client and hands back the same instance, so calls can
            // be chained with the derived type kept.
            client.SetCognitoHeader(session.accessToken);
            return client;
        }

        public static async Task WaitUntil(Func<bool> condition, int seconds = 5)
        {
            // Polls every 50 ms, up to 20 tries per second of budget (100 for the default 5 s),
            // and stops early once the condition holds.
            for (int i = 0; i < seconds * 20 && !condition(); i++)
                await Task.Delay(50);
            // Checks once more, so a condition still false at the timeout fails the test.
            Assert.True(condition());
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// xUnit creates one BackendFixture for all classes marked with this collection name and
    /// disposes it after they finish; tests in one collection do not run in parallel with each
    /// other.
    /// </summary>
    [CollectionDefinition("GarmeDor backend")]
    public class GarmeDorBackendCollection : ICollectionFixture<BackendFixture> { }
}
