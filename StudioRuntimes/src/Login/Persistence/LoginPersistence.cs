/*
 * Stores the login record (user session, role and avatar) in a single LoginData.json under the
 * persistence path, encrypted and stored as Base64 text by default. Each setter builds a new
 * record that keeps the other two fields, merges it into the live data with UpdateFromLocalFile,
 * and writes the whole record. Loading accepts both encrypted and plain files. Merging copies
 * session fields into the existing UserSession object, so references obtained through userSession
 * stay current.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Helper.IO;
using Entities.Persistence.Serializer;
using Newtonsoft.Json;
using GarmeDor.models;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.Login.Persistence
{
    public class LoginPersistence : LocalDataPersistenceBase<LoginPersistenceData>, ILoginPersistence
    {
        private static readonly IDataSerializer s_loginSerializer = new JsonDataSerializer(Formatting.Indented, true);

        /// <summary>
        /// When false, SaveData writes the serialized bytes unchanged; loading handles either form
        /// regardless of this flag.
        /// </summary>
        private readonly bool _encrypt;

        private const string LOGIN_DATA_FILE_NAME = "LoginData.json";

        public UserSession userSession => this.data.userSession;
        public byte[] userAvatar => this.data.userAvatar;

        public LoginPersistence(string persistencePath, bool encrypt = true) : base(persistencePath, s_loginSerializer)
        {
            _encrypt = encrypt;
        }

        /// <summary>
        /// A null team id places the file directly under the persistence path rather than in a team
        /// subfolder.
        /// </summary>
        public Task LoadUserSession()
        {
            return LoadDataImpl(GetFullDataPath(null));
        }

        /// <summary>
        /// Keeps the current role and avatar and replaces only the session.
        /// </summary>
        public Task SaveUserSession(UserSession userSession)
        {
            UpdateFromLocalFile(new LoginPersistenceData()
            {
                userSession = userSession,
                UserRole = this.data.UserRole,
                userAvatar = this.data.userAvatar
            });
            return SaveData(null);
        }

        public Task SaveUserAvatar(byte[] buffer)
        {
            UpdateFromLocalFile(new LoginPersistenceData
            {
                userSession = this.data.userSession,
                UserRole = this.data.UserRole,
                userAvatar = buffer
            });
            return SaveData(null);
        }

        public Task SetUserRole(RmpUserRole userRole)
        {
            UpdateFromLocalFile(new LoginPersistenceData
            {
                userSession = this.data.userSession,
                UserRole = userRole,
                userAvatar = this.data.userAvatar
            });
            return SaveData(null);
        }

        /// <summary>
        /// Clears the in-memory record first, then deletes the file; nothing is written, so the
        /// file is removed rather than emptied.
        /// </summary>
        public Task DeleteUserSession()
        {
            UpdateFromLocalFile(new LoginPersistenceData());
            IOHelper.DeleteFile(GetFullDataPath(null));
            return Task.CompletedTask;
        }

        protected override string GetDataFileName()
        {
            return LOGIN_DATA_FILE_NAME;
        }

        /// <summary>
        /// Copies each session field onto the existing data.userSession instead of replacing the
        /// object, then replaces the role and avatar outright.
        /// </summary>
        protected override void UpdateFromLocalFile(LoginPersistenceData loginPersistenceData)
        {
            var newUserSession = loginPersistenceData.userSession;

            data.userSession.userId = newUserSession.userId;
            data.userSession.email = newUserSession.email;
            data.userSession.analyticsConsent = newUserSession.analyticsConsent;
            data.userSession.accessToken = newUserSession.accessToken;
            data.userSession.refreshToken = newUserSession.refreshToken;
            data.userSession.expirationTime = newUserSession.expirationTime;
            data.userSession.familyName = newUserSession.familyName;
            data.userSession.givenName = newUserSession.givenName;
            data.userSession.idToken = newUserSession.idToken;
            data.userSession.refreshExpirationTime = newUserSession.refreshExpirationTime;
            data.userSession.storedTeamId = newUserSession.storedTeamId;

            this.data.UserRole = loginPersistenceData.UserRole;
            this.data.userAvatar = loginPersistenceData.userAvatar;
        }

        /// <summary>
        /// Unlike LoadUserSession, a team id here selects a per-team subfolder, which is then read
        /// the same way.
        /// </summary>
        public override Task<LoginPersistenceData> LoadData(TeamId teamId, IProgress<float> progress)
        {
            return LoadDataImpl(GetFullDataPath(teamId.Value), progress);
        }
        
        public override async Task SaveData(TeamId teamId)
        {
            byte[] rawData = dataSerializer.Serialize(data);
            // Encrypts, Base64-encodes and stores the text as ASCII bytes. Example: with
            // encryption off, the JSON bytes are written unchanged.
            byte[] dataToStore = _encrypt
                ? Encoding.ASCII.GetBytes(Convert.ToBase64String(CryptoHelper.Encrypt(rawData)))
                : rawData;

            await IOHelper.WriteToFileAsync(GetFullDataPath(teamId?.Value), dataToStore);
        }

        private async Task<LoginPersistenceData> LoadDataImpl(string dataPath, IProgress<float> progress = null)
        {
            // A missing file returns the current data unchanged, not null.
            if (!IOHelper.FileExists(dataPath)) return data;

            byte[] storedData = await IOHelper.ReadFileBytesAsync(dataPath);

            byte[] rawData;
            // Reverses SaveData: Base64 text to bytes, then decryption. If either step throws, as
            // FromBase64String does on plain JSON text, the stored bytes are deserialized as they
            // are.
            try
            {
                rawData = Convert.FromBase64String(Encoding.ASCII.GetString(storedData));
                rawData = CryptoHelper.Decrypt(rawData);
            }
            catch
            {
                rawData = storedData;
            }

            var localData = dataSerializer.Deserialize<LoginPersistenceData>(rawData);
            // The loaded record is merged into data, and data is returned rather than the freshly
            // deserialized object.
            UpdateFromLocalFile(localData);

            return data;
        }

    }
}
