namespace Entities.Character
{
    /// <summary>
    /// A saved map from a character's bones to humanoid bones.
    /// </summary>
    public interface ICharacterMap
    {
    }
}
