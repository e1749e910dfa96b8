/*
 * Holds persisted login state with defaults of Owner role, an empty session and no avatar; only
 * code in the same assembly can change them.
 */
using GarmeDor.models;
using GarmeDor.models.auth;

namespace StudioRuntimes.Login.Persistence
{
	public class LoginPersistenceData
	{
		public RmpUserRole UserRole { get; internal set; } = RmpUserRole.Owner;
		public UserSession userSession { get; internal set; } = new UserSession();
		public byte[] userAvatar { get; internal set; } = null;
	}
}
