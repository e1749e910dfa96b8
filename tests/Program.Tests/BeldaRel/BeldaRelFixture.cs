using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BeldaRel;
using BeldaRel.Auth;
using BeldaRel.ObjectPersistence;
using Entities.Persistence.Texture;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using Jalvorix.Configuration;
using Newtonsoft.Json.Linq;
using Serilog;
using Xunit;

namespace Program.Tests.BeldaRel
{
    /// <summary>
    /// Starts the backend stand-in on 127.0.0.1 with one user, one organization and a motion
    /// library of ten dance assets (the first free, the rest paid) and one combat asset, puts the
    /// free asset's file on its file host, and points the backend and catalogue settings at it.
    /// </summary>
    public sealed class BeldaRelFixture : IDisposable
    {
        public const string Email = "bo@studio.example";
        public const string Password = "correct-horse-7";
        public static readonly string FreeAssetId = Guid.NewGuid().ToString();
        public static readonly string PaidAssetId = Guid.NewGuid().ToString();
        public static readonly byte[] FreeAssetFile = { 1, 2, 3, 4, 5 };

        public BackendServer.Server Server { get; }
        public ILogger Logger { get; } = new LoggerConfiguration().CreateLogger();
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "beldarel-tests-" + Guid.NewGuid());
        private readonly string _settings;

        public BeldaRelFixture()
        {
            Directory.CreateDirectory(Folder);
            var users = Path.Combine(Folder, "users.json");
            File.WriteAllText(users, new JArray(new JObject
            {
                ["username"] = Guid.NewGuid().ToString(), ["email"] = Email, ["password"] = Password, ["given_name"] = "Bo", ["confirmed"] = true
            }).ToString());
            var assets = Enumerable.Range(0, 11).Select(i => new JObject
            {
                ["id"] = i == 0 ? FreeAssetId : i == 1 ? PaidAssetId : Guid.NewGuid().ToString(), ["title"] = $"Motion {i}",
                ["categories"] = new JArray(i < 10 ? "Dance" : "Combat"), ["organization"] = new JObject { ["id"] = "org-1", ["name"] = "Mocap House" },
                ["price_category"] = new JObject { ["id"] = i == 0 ? "OTHER" : "STANDARD", ["price_usd"] = i == 0 ? 0 : 3, ["price_eur"] = i == 0 ? 0 : 3 },
                ["actor_gender"] = "FEMALE", ["fps"] = 30, ["isLooping"] = false, ["start_frame"] = 0, ["end_frame"] = 60, ["updated_at"] = i
            });
            var data = Path.Combine(Folder, "data.json");
            File.WriteAllText(data, new JObject
            {
                ["organizations"] = new JArray(new JObject { ["id"] = "org-1", ["name"] = "Mocap House" }),
                ["motion_assets"] = new JArray(assets)
            }.ToString());

            var port = Loopback.FreePort(SocketType.Stream);
            Server = new BackendServer.Server(port, users, data).Start();
            using (var http = new HttpClient())
                http.PutAsync($"{Server.BaseUrl}/files/motion/{FreeAssetId}", new ByteArrayContent(FreeAssetFile)).Result.EnsureSuccessStatusCode();

            _settings = Path.Combine(Folder, "settings.json");
            File.WriteAllText(_settings, new JObject
            {
                ["Urls"] = new JObject { ["LocalBackend"] = Server.BaseUrl },
                ["MotionLibrarySearch.Catalogue"] = Server.BaseUrl + "/motion-library/catalogue"
            }.ToString());
            UseSettings();
        }

        /// <summary>
        /// Loads this fixture's settings again, in case another test class loaded its own.
        /// </summary>
        public BeldaRelFixture UseSettings()
        {
            SettingsManager.Load(_settings);
            return this;
        }

        /// <summary>
        /// A Session as the runtime makes one; the downloaders are made on it before sign-in, as
        /// the runtime does.
        /// </summary>
        public Session NewSession()
        {
            var dataFolder = Path.Combine(Folder, Guid.NewGuid().ToString());
            return new Session(Logger, new LocalTextureLibrary(dataFolder, Logger), new TempPersistence(dataFolder), AuthEnvironment.Production);
        }

        /// <summary>
        /// Signs the user in through UserAuthentication and hands the session on; gives the team id.
        /// </summary>
        public async Task<TeamId> SignInAsync(Session session)
        {
            var auth = new UserAuthentication(Logger, AuthEnvironment.Production);
            Assert.Equal(SignInResult.Success, await auth.SignIn(Email, Password, CancellationToken.None));
            session.SetUserSession(auth.userSession);
            return (await session.ListMyTeamsWithLicenses())[0].team_id;
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
