namespace EntityTypes.Folders
{
	/// <summary>
	/// Values are set explicitly so stored numbers stay stable when the list changes.
	/// </summary>
	public enum FolderCategory
	{
		/// <summary>
				/// Folders that are used in Project Manager to organize clips
				/// </summary>
		ClipFolder = 0,
		/// <summary>
				/// Not specified
				/// </summary>
		Undefined = 1,
		/// <summary>
		/// Folders of the scene world
		/// </summary>
		SCENE_WORLD = 2,
		CLIPS = ClipFolder,
		Animations = ClipFolder
	}
}
