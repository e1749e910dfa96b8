namespace Entities.Helper
{
    /// <summary>
    /// A holder of actor body dimensions that ActorProfileHelper reads and writes.
    /// </summary>
    public interface IHaveActorDimensions
    {
        float GetDimensionValue(ActorProfileHelper.Dimension dimension);

        float GetDimensionValue(ActorProfileHelper.Dimension dimension, out bool isAutosetValue);

        void SetDimension(ActorProfileHelper.Dimension dimension, float value);
    }
}
