namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// Memory layout of the keys a curve stores. Keyed layouts store a time with every key, sampled
    /// layouts store values only and derive the times from the start time and sampling rate.
    /// </summary>
    public enum CurveKeyType : byte
    {
        /// <summary>Time, value and both tangents (24 bytes)</summary>
        FULL,
        /// <summary>Time and float value (12 bytes)</summary>
        SMALL,
        /// <summary>Float time and half value (6 bytes)</summary>
        SMALL_HALF,
        /// <summary>Float time and byte value (5 bytes)</summary>
        SMALL_BYTE,
        /// <summary>Float value (4 bytes)</summary>
        SAMPLED,
        /// <summary>Half value (2 bytes)</summary>
        SAMPLED_HALF,
        /// <summary>Byte value (1 byte)</summary>
        SAMPLED_BYTE,

        /// <summary>Keys with tangents, stored as full keys</summary>
        BEZIER = FULL,
        /// <summary>Linear keys, stored as small keys</summary>
        Linear = SMALL,
        /// <summary>Float keys, stored as small keys</summary>
        Float = SMALL,
    }
}
