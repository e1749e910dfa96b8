/*
 * Declares storage of the signed-in user's session and avatar: the session is loaded, saved and
 * deleted, avatar bytes and role are saved, and both are read from properties.
 */
using System.Threading.Tasks;
using GarmeDor.models;
using GarmeDor.models.auth;

namespace StudioRuntimes.Login.Persistence
{
    public interface ILoginPersistence
    {
        UserSession userSession { get; }
        byte[] userAvatar { get; }

        Task LoadUserSession();
        Task SaveUserSession(UserSession userSession);
        Task SaveUserAvatar(byte[] buffer);
        Task SetUserRole(RmpUserRole userRole);
        Task DeleteUserSession();
    }
}
