namespace wstin
{
	/// <summary>
	/// Abstraction over the virtual file system; paths passed to every member are in the form
	/// described by itozz (absolute, "/"-separated, already normalised by the session).
	/// </summary>
	internal interface hcvwl
	{
		/* Methods */
		/// <summary>
		/// Opens a directory for reading its items one by one.
		/// </summary>
		fetxb LoadDirectory(string path);
		lftsb OpenFileStream(string path, VirtualFileMode mode, ItemPermission permissions);
		/// <summary>
		/// Creates a directory.
		/// </summary>
		void gqmbe(string path);
		void DeleteFile(string path);
		/// <summary>
		/// Deletes an empty directory.
		/// </summary>
		void uymhp(string path);
		/// <summary>
		/// Gets the item at the path, or null when there is none.
		/// </summary>
		nnzse ilkhh(string path);
		/// <summary>
		/// Sets the modification time of the item at the path to info's attzn.
		/// </summary>
		void SetItemInfo(string path, nnzse info);
		/// <summary>
		/// Moves or renames an item; an existing target is never overwritten.
		/// </summary>
		void ucxhv(string sourcePath, string targetPath);
		void CopyFile(string sourcePath, string targetPath);
		/// <summary>
		/// Gets the path semantics of this file system.
		/// </summary>
		tpizt itozz();
	}

	/// <summary>
	/// Directory handle returned by LoadDirectory: yields the directory's items one by one.
	/// </summary>
	internal interface fetxb
	{
		/* Methods */
		/// <summary>
		/// Returns the next item, or null when all items have been read.
		/// </summary>
		nnzse Read();

		/// <summary>
		/// Closes the directory; completed tells whether it was read to the end.
		/// </summary>
		void goejr(bool completed);
	}

	internal interface IItemPermissionInfo
	{
	}
}
