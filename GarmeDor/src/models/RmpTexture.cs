/*
 * Texture asset in a scene, with file hash, size and modification time; its ID is texture_id
 * rather than the inherited asset_id.
 */
using Newtonsoft.Json;
using GarmeDor.models.ValueObjects;
using GarmeDorUtil;

namespace GarmeDor.models
{
	public class RmpTexture : RmpSceneAssetBase
	{
		public string texture_id { get; set; }
		public string md5 { get; set; }
		[JsonConverter(typeof(TimestampConverter))]
		public long file_last_modified { set; get; }
		public long file_size { get; set; }

        public override string ID { get => texture_id; set => texture_id = value; }

        public RmpTexture()
        {
        }

        /// <summary>
        /// Copies identity fields, then the file fields through UpdateFrom, then project and
        /// texture ids; no events fire.
        /// </summary>
        public RmpTexture(RmpTexture other)
		{
			name = other.name;
			created_by = other.created_by;
			team_id = other.team_id;
			scene_id = other.scene_id;
			asset_id = other.asset_id;
            UpdateFrom(other);
            project_id = other.project_id;
            texture_id = other.texture_id;
        }

		/// <summary>
		/// Sets is_deleted directly, so unlike SetDeleted it raises no onAssetDeleted event; team,
		/// scene and size are left untouched.
		/// </summary>
		public void UpdateFrom(RmpTexture rmpAsset)
		{
            this.last_modified = rmpAsset.last_modified;
            this.name = rmpAsset.name;
            this.file_last_modified = rmpAsset.file_last_modified;
            this.created_at = rmpAsset.created_at;
            this.is_deleted = rmpAsset.is_deleted;
            this.md5 = rmpAsset.md5;
        }
	}

    public class RmpTextureUrl
    {
        public string texture_id { get; set; }
        public string url { get; set; }
    }
}
