namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// How a curve is evaluated before its first key and after its last key.
    /// </summary>
    public enum InfinityType : byte
    {
        Constant,
        Linear,
        Cycle,
        CycleRelative,
        Oscillate,
        /// <summary>Evaluates to the default value (0)</summary>
        DefaultValueType
    }
}
