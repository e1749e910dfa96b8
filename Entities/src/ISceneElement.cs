namespace Entities
{
    /// <summary>
    /// A named element of a scene (entity, clip, live action, folder) with a guid and a syncing
    /// state.
    /// </summary>
    public interface ISceneElement : IHaveGuid, IHaveSyncing
    {
        string name { get; set; }
    }
}
