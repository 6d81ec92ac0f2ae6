namespace wstin
{
	/// <summary>
	/// How IpocFileSystem.OpenFileStream opens a file.
	/// </summary>
	internal enum VirtualFileMode
	{
		/// <summary>
		/// Opens an existing file (RETR); a missing file is an error.
		/// </summary>
		Open = 0,

		/// <summary>
		/// Opens the file keeping its content, creating it when missing (APPE, resumed STOR).
		/// </summary>
		OpenOrCreate = 1,

		/// <summary>
		/// Creates the file, truncating an existing one (STOR).
		/// </summary>
		Create = 2,
	}
}
