/*
 * Bit flags choosing transform parts; ALL = 7, and the mixed-case names are aliases of the same
 * bits.
 */
using System;

namespace EntityTypes.Enums
{
    [Flags]
    public enum TransformType
    {
        NONE = 0,
        POSITION = 1 << 0,
        ROTATION = 1 << 1,
        SCALE = 1 << 2,
        ALL = POSITION | ROTATION | SCALE,

        Position = POSITION,
        Rotation = ROTATION,
        Scale = SCALE,
    }
}
