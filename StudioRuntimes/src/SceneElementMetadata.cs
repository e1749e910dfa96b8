/*
 * Holds a read-only snapshot of an asset's creator and its created and last-modified times, copied
 * from the asset when the struct is built.
 */
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes
{
    public readonly struct SceneElementMetadata
    {
        public UserId CreatedBy { get; }
        public long CreatedAt { get; }
        public long LastModified { get; }
        public SceneElementMetadata(RmpAsset rmpAsset)
        {
            CreatedBy = rmpAsset.created_by;
            CreatedAt = rmpAsset.created_at;
            LastModified = rmpAsset.last_modified;
        }
    }
}
