/*
 * Login persistence that keeps nothing: every load, save, delete and role change completes at once
 * without effect, and the session is a new empty object.
 */
using System.Threading.Tasks;
using GarmeDor.models;
using GarmeDor.models.auth;

namespace StudioRuntimes.Login.Persistence
{
    public class NoLoginPersistence : ILoginPersistence
    {
        public UserSession userSession { get;} = new UserSession();
        /// <summary>
        /// Has no initializer and no setter, so it is always null.
        /// </summary>
        public byte[] userAvatar { get; }
        public Task LoadUserSession() => Task.CompletedTask;
        public Task SaveUserSession(UserSession userSession) => Task.CompletedTask;
        public Task SaveUserAvatar(byte[] buffer) => Task.CompletedTask;
        public Task SetUserRole(RmpUserRole userRole) => Task.CompletedTask;
        public Task DeleteUserSession() => Task.CompletedTask;
    }
}
