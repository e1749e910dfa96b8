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
		Unknown
	}
}
