namespace wstin
{
	/// <summary>
	/// Abstraction over the virtual file system; paths passed to every member are in the form
	/// described by GetPathSemantics (absolute, "/"-separated, already normalised by the session).
	/// </summary>
	internal interface IpocFileSystem
	{
		/* Methods */
		/// <summary>
		/// Opens a directory for reading its items one by one.
		/// </summary>
		IpocDirectory LoadDirectory(string path);
		VirtualFileStream OpenFileStream(string path, VirtualFileMode mode, ItemPermission permissions);
		/// <summary>
		/// Creates a directory.
		/// </summary>
		void CreateDirectory(string path);
		void DeleteFile(string path);
		/// <summary>
		/// Deletes an empty directory.
		/// </summary>
		void DeleteDirectory(string path);
		/// <summary>
		/// Gets the item at the path, or null when there is none.
		/// </summary>
		ItemInfo GetItemInfo(string path);
		/// <summary>
		/// Sets the modification time of the item at the path to info's Modified.
		/// </summary>
		void SetItemInfo(string path, ItemInfo info);
		/// <summary>
		/// Moves or renames an item; an existing target is never overwritten.
		/// </summary>
		void MoveItem(string sourcePath, string targetPath);
		void CopyFile(string sourcePath, string targetPath);
		/// <summary>
		/// Gets the path semantics of this file system.
		/// </summary>
		PathSemanticsInfo GetPathSemantics();
	}

	/// <summary>
	/// Directory handle returned by LoadDirectory: yields the directory's items one by one.
	/// </summary>
	internal interface IpocDirectory
	{
		/* Methods */
		/// <summary>
		/// Returns the next item, or null when all items have been read.
		/// </summary>
		ItemInfo Read();

		/// <summary>
		/// Closes the directory; completed tells whether it was read to the end.
		/// </summary>
		void Close(bool completed);
	}

	internal interface IItemPermissionInfo
	{
	}
}
