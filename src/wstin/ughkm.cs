namespace wstin
{
	/// <summary>
	/// Error codes of yallo. The session maps some to fixed replies: wgucs to "550 No such file or
	/// directory.", cigkp, vecqb and cghsm (RMD) to "550 No such directory.", urmzl (RMD) to
	/// "550 Directory is not empty.".
	/// </summary>
	internal enum ughkm
	{
		/// <summary>
		/// The item does not exist.
		/// </summary>
		wgucs,

		/// <summary>
		/// The directory does not exist.
		/// </summary>
		cigkp,

		/// <summary>
		/// The item is not a directory.
		/// </summary>
		vecqb,

		/// <summary>
		/// The path is not valid in this file system.
		/// </summary>
		cghsm,

		/// <summary>
		/// The directory is not empty.
		/// </summary>
		urmzl,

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
