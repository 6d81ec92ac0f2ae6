using System;

namespace wstin
{
	/// <summary>
	/// Failure of a file-system operation. Its message is sent to the client after "550 ", so it
	/// never holds a real (server-side) path.
	/// </summary>
	internal class VirtualFileSystemException : Exception
	{
		private readonly FileSystemErrorCode code;

		public VirtualFileSystemException(FileSystemErrorCode code, Exception innerException = null)
			: base(GetMessage(code), innerException)
		{
			this.code = code;
		}

		/// <summary>
		/// Gets the error code.
		/// </summary>
		public FileSystemErrorCode ErrorCode
		{
			get { return this.code; }
		}

		private static string GetMessage(FileSystemErrorCode code)
		{
			switch (code)
			{
				case FileSystemErrorCode.PathNotFound: return "No such file or directory.";
				case FileSystemErrorCode.DirectoryNotFound: return "No such directory.";
				case FileSystemErrorCode.NotADirectory: return "Not a directory.";
				case FileSystemErrorCode.InvalidPath: return "Invalid path.";
				case FileSystemErrorCode.DirectoryNotEmpty: return "Directory is not empty.";
				case FileSystemErrorCode.NotAFile: return "Not a file.";
				case FileSystemErrorCode.AlreadyExists: return "File or directory already exists.";
				case FileSystemErrorCode.AccessDenied: return "Access denied.";
				default: return "File system operation failed.";
			}
		}
	}
}
