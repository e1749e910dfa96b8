namespace Entities.Character.Humanoid
{
    /// <summary>
    /// The bones one character representation found in a hierarchy, ready to be written onto the
    /// hierarchy's humanoid component.
    /// </summary>
    public interface ICharacterView
    {
        Entity GetHierarchy();
        int GetNumberOfBonesMapped();
        bool IsValid();
        void ApplyRepresentation();
    }
}
