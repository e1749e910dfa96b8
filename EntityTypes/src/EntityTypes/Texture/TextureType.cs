namespace EntityTypes.Texture
{
	/// <summary>
		/// Enumerates common types textures.
		/// </summary>
	public enum TextureType
	{
		Albedo,
		Normal,
		Specular,
		Emissive,
		Unknown,
		HeightMap,

		// Names the material, import and export code use for the types above.
		DIFFUSE = Albedo,
		BaseMap = Albedo,
		color = Albedo,
		NORM = Normal,
		NormalMap = Normal,
		normal = Normal,
		SPECULAR = Specular,
		speculars = Specular,
		EMISSIVE = Emissive,
		EmissionMap = Emissive,
		emissive = Emissive
	}
}
