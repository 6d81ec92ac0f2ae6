namespace wstin
{
	/// <summary>
	/// Error codes of VirtualFileSystemException. The session maps some to fixed replies:
	/// PathNotFound to "550 No such file or directory.", DirectoryNotFound, NotADirectory and
	/// InvalidPath (RMD) to "550 No such directory.", DirectoryNotEmpty (RMD) to "550 Directory is
	/// not empty.".
	/// </summary>
	internal enum FileSystemErrorCode
	{
		/// <summary>
		/// The item does not exist.
		/// </summary>
		PathNotFound,

		/// <summary>
		/// The directory does not exist.
		/// </summary>
		DirectoryNotFound,

		/// <summary>
		/// The item is not a directory.
		/// </summary>
		NotADirectory,

		/// <summary>
		/// The path is not valid in this file system.
		/// </summary>
		InvalidPath,

		/// <summary>
		/// The directory is not empty.
		/// </summary>
		DirectoryNotEmpty,

		/// <summary>
		/// The item is not a file.
		/// </summary>
		NotAFile,

		/// <summary>
		/// An item with the target name already exists.
		/// </summary>
		AlreadyExists,

		/// <summary>
		/// The operating system denied access.
		/// </summary>
		AccessDenied,

		/// <summary>
		/// Any other input/output failure.
		/// </summary>
		OperationFailed,
	}
}
