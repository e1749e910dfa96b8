/*
 * Asset subtype values; Undefined is zero, so an unset field reads Undefined.
 */
namespace GarmeDor.models.assets
{
    public enum RmpAssetSubType
    {
        Undefined,
        Biped,
        Humanoid,
        PROCESSED,
        Object
    }
}
