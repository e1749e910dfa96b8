namespace Entities.Character.Humanoid
{
    /// <summary>
    /// A naming convention of character rigs that can look for its bones in a hierarchy.
    /// </summary>
    public interface ICharacterRepresentation
    {
        ICharacterView GetNewView(Entity hierarchy);
    }
}
