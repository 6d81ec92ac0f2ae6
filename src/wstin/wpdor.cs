namespace wstin
{
	/// <summary>
	/// Abstraction over the virtual file system; paths passed to every member are in the form
	/// described by GetPathSemantics.
	/// </summary>
	internal interface IpocFileSystem
	{
		/* Methods */
		IpocDirectory LoadDirectory(string path, string rootPath);
		VirtualFileStream OpenFileStream(string path, VirtualFileMode mode, ItemPermission permissions);
		void CreateDirectory(string path);
		void DeleteFile(string path);
		void DeleteDirectory(string path);
		ItemInfo GetItemInfo(string path);
		void SetItemInfo(string path, ItemInfo info);
		void MoveItem(string sourcePath, string targetPath);
		void CopyFile(string sourcePath, string targetPath);
		PathSemanticsInfo GetPathSemantics();
	}

	/// <summary>
	/// Directory handle returned by LoadDirectory, carrying hash and permission state.
	/// </summary>
	internal interface IpocDirectory
	{
		/* Methods */
		void UpdateHash(bool createHash);
		void UpdatePermissions(ItemInfo info);
		ItemInfo GetPermissions();
	}

	internal interface IItemPermissionInfo
	{
	}
}
