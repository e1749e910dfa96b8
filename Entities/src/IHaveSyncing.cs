namespace Entities
{
    /// <summary>
    /// Anything whose state is synced with the backend and tells whether a sync is under way.
    /// </summary>
    public interface IHaveSyncing
    {
        void SetIsSyncing(bool value);

        bool IsSyncingComplete();

        void SetSyncingComplete();
    }
}
