namespace Entities.Components
{
    /// <summary>
    /// A component that takes over the live state of another component of its kind when worlds
    /// are synced.
    /// </summary>
    public interface IInputSyncable
    {
        void Copy(EntityComponent otherComponent);
    }
}
