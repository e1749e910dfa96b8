namespace Entities.Character.Humanoid.CharacterRepresentation
{
    /// <summary>
    /// Extra type that can be used to map pre-existing models that aren't in the default direct representation format.
    /// </summary>
    public class CustomCharacterRepresentation : BaseDirectCharacterRepresentation
    {
        protected override HumanoidCharacterBoneMap GetHumanoidCharacterBoneMap() => characterBoneMap;
        /// <summary>
        /// This map is a separate instance for each representation and starts out empty. Callers
        /// fill it before calling GetNewView, and it needs at least a Hips entry.
        /// </summary>
        public readonly HumanoidCharacterBoneMap characterBoneMap = new HumanoidCharacterBoneMap();
    }
}
