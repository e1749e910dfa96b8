using System;

namespace GarmeDor.models.assets
{
    /// <summary>
    /// Asset kinds as RmpAsset maps their type codes; each is its own bit.
    /// </summary>
    [Flags]
    public enum RmpAssetType
    {
        Action = 1 << 0,
        Actor = 1 << 1,
        Animation = 1 << 2,
        Camera = 1 << 3,
        Character = 1 << 4,
        Imported_Character = 1 << 5,
        Environment = 1 << 6,
        Light = 1 << 7,
        Prop = 1 << 8,
        Recording = 1 << 9,
        Take = 1 << 10,
        Live_Input = 1 << 11,
        Folder = 1 << 12,
        ClipGroup = 1 << 13,
        // Kinds the studio's scene code names that no type code maps to.
        Joint = 1 << 14,
        Timeline = 1 << 15,
        Filter = 1 << 16,

        // The kinds loaded as entity hierarchies (those GetReflectedMessagePackType gives Entity).
        Hierarchy = Actor | Animation | Camera | Character | Imported_Character | Prop | Light | Live_Input
    }
}
