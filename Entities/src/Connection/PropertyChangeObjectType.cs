namespace Entities.Connection
{
    /// <summary>
    /// What a SerializedPropertyChange path points at, read from its prefix.
    /// </summary>
    public enum PropertyChangeObjectType
    {
        None,
        EntityComponentProperty,
        ActionProperty,
        TakeProperty,
        ClipGroup
    }
}
