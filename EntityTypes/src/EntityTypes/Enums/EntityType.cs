/*
 * Entity kinds with display text in Description attributes. The lower block adds aliases that
 * equal the main values.
 */
using System.ComponentModel;

namespace EntityTypes.Enums
{
    /// <summary>
    /// DefaultValue is metadata only. default(EntityType) is NONE because NONE is 0.
    /// </summary>
    [DefaultValue(EntityType.NONE)]
    public enum EntityType
    {
        NONE,

        [Description("Generic")]
        GENERIC_ENTITY,

        [Description("Actor")]
        ACTOR,

        [Description("Character")]
        CHARACTER,

        [Description("Live input")]
        UNPAIRED_LIVE_INPUT,

        [Description("Coil Pro")]
        COIL_PRO,
        /// <summary>
        /// RIG has no Description.
        /// </summary>
        RIG,

        // The names the entity code uses for the kinds above.
        GENERIC = GENERIC_ENTITY,
        /// <summary>
        /// Aliases share values, so GENERIC_ENTITY and Entity cannot both be switch cases.
        /// </summary>
        Entity = GENERIC_ENTITY,
        Floating = GENERIC_ENTITY,
        Actor = ACTOR,
        Pilot = ACTOR,
        DrivenActor = ACTOR,
        Character = CHARACTER,
        RetargetedSkin = CHARACTER,
        UnpairedLiveInput = UNPAIRED_LIVE_INPUT,
        CoilPro = COIL_PRO,
    }
}
