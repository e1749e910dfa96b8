/*
 * Axis bit flags combined with |, e.g. XZ = 1 | 4 = 5 and ALL = 7.
 */
using System;

namespace EntityTypes.Enums
{
    [Flags]
    public enum TransformAxis
    {
        NONE = 0,
        X = 1 << 0,
        Y = 1 << 1,
        Z = 1 << 2,
        XY = X | Y,
        XZ = X | Z,
        YZ = Y | Z,
        ALL = X | Y | Z,
    }
}
