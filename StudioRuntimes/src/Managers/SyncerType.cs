/*
 * Identifies which of the three syncers a SyncingCompletedArgs reports on.
 */
namespace StudioRuntimes.Managers
{
    public enum SyncerType
    {
        TEAM,
        DASHBOARD,
        SCENE
    }
}
