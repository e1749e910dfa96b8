namespace Entities
{
    /// <summary>
    /// Implemented by objects that finish their setup after being deserialized.
    /// </summary>
    public interface IDeserializerHandler
    {
        void OnDeserialize();
    }
}
