using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	using wstin;

	/// <summary>
	/// Virtual file system over a local folder: the virtual root "/" is the folder, and no path
	/// can reach above it. Failures are reported as VirtualFileSystemException with the matching
	/// FileSystemErrorCode.
	/// </summary>
	internal class LocalFileSystem : IpocFileSystem
	{
		private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();

		private readonly string rootPath;
		private readonly FileServerSettings settings;
		private readonly PathSemanticsInfo semantics;

		/// <summary>
		/// Creates a file system whose root is the existing folder rootPath.
		/// </summary>
		public LocalFileSystem(string rootPath, FileServerSettings settings)
		{
			if (rootPath == null)
				throw new ArgumentNullException(nameof(rootPath));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			string fullPath = Path.GetFullPath(rootPath);
			// The root keeps no trailing separator, unless it is a drive or file-system root.
			if (fullPath.Length > Path.GetPathRoot(fullPath).Length)
			{
				fullPath = Path.TrimEndingDirectorySeparator(fullPath);
			}

			this.rootPath = fullPath;
			this.settings = settings;
			// Windows and macOS file systems ignore case by default.
			this.semantics = new PathSemanticsInfo('/', '/', !(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()));
		}

		IpocDirectory IpocFileSystem.LoadDirectory(string path)
		{
			string realPath = this.GetRealPath(path);
			try
			{
				if (File.Exists(realPath))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.NotADirectory);
				}
				if (!Directory.Exists(realPath))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.DirectoryNotFound);
				}
				return new LocalDirectory(new DirectoryInfo(realPath).EnumerateFileSystemInfos().GetEnumerator(), this.settings.ShowHiddenItems);
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		VirtualFileStream IpocFileSystem.OpenFileStream(string path, VirtualFileMode mode, ItemPermission permissions)
		{
			FileMode fileMode;
			switch (mode)
			{
				case VirtualFileMode.Open: fileMode = FileMode.Open; break;
				case VirtualFileMode.OpenOrCreate: fileMode = FileMode.OpenOrCreate; break;
				case VirtualFileMode.Create: fileMode = FileMode.Create; break;
				default: throw new ArgumentOutOfRangeException(nameof(mode));
			}

			FileAccess access;
			switch (permissions)
			{
				case ItemPermission.Read: access = FileAccess.Read; break;
				case ItemPermission.Write: access = FileAccess.Write; break;
				case ItemPermission.Read | ItemPermission.Write: access = FileAccess.ReadWrite; break;
				default: throw new ArgumentOutOfRangeException(nameof(permissions));
			}

			string realPath = this.GetRealPath(path);
			try
			{
				if (Directory.Exists(realPath))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.NotAFile);
				}
				return new VirtualFileStream(new FileStream(realPath, fileMode, access, this.settings.FileShareMode));
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		void IpocFileSystem.CreateDirectory(string path)
		{
			string realPath = this.GetRealPath(path);
			try
			{
				if (File.Exists(realPath) || Directory.Exists(realPath))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.AlreadyExists);
				}
				// Only the last part is created; a missing parent is an error.
				if (!Directory.Exists(Path.GetDirectoryName(realPath)))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.DirectoryNotFound);
				}
				Directory.CreateDirectory(realPath);
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		void IpocFileSystem.DeleteFile(string path)
		{
			string realPath = this.GetRealPath(path);
			try
			{
				if (Directory.Exists(realPath))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.NotAFile);
				}
				if (!File.Exists(realPath))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.PathNotFound);
				}
				File.Delete(realPath);
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		void IpocFileSystem.DeleteDirectory(string path)
		{
			string realPath = this.GetRealPath(path);
			try
			{
				if (realPath == this.rootPath)
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.AccessDenied);
				}
				if (File.Exists(realPath))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.NotADirectory);
				}
				if (!Directory.Exists(realPath))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.DirectoryNotFound);
				}
				// Hidden items count too, even when they are not listed.
				using (IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(realPath).GetEnumerator())
				{
					if (entries.MoveNext())
					{
						throw new VirtualFileSystemException(FileSystemErrorCode.DirectoryNotEmpty);
					}
				}
				Directory.Delete(realPath, false);
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		ItemInfo IpocFileSystem.GetItemInfo(string path)
		{
			string realPath;
			if (!this.TryGetRealPath(path, out realPath))
			{
				return null;
			}

			try
			{
				FileSystemInfo info;
				if (Directory.Exists(realPath))
				{
					info = new DirectoryInfo(realPath);
				}
				else if (File.Exists(realPath))
				{
					info = new FileInfo(realPath);
				}
				else
				{
					return null;
				}
				return CreateItem(info, realPath == this.rootPath ? "/" : info.Name);
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		void IpocFileSystem.SetItemInfo(string path, ItemInfo info)
		{
			if (info == null)
				throw new ArgumentNullException(nameof(info));

			string realPath = this.GetRealPath(path);
			try
			{
				// Only the modification time is set; a time left at DateTime.MinValue is not set.
				DateTime modified = info.Modified;
				if (Directory.Exists(realPath))
				{
					if (modified != DateTime.MinValue)
					{
						Directory.SetLastWriteTimeUtc(realPath, modified.ToUniversalTime());
					}
				}
				else if (File.Exists(realPath))
				{
					if (modified != DateTime.MinValue)
					{
						File.SetLastWriteTimeUtc(realPath, modified.ToUniversalTime());
					}
				}
				else
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.PathNotFound);
				}
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		void IpocFileSystem.MoveItem(string sourcePath, string targetPath)
		{
			string realSource = this.GetRealPath(sourcePath);
			string realTarget = this.GetRealPath(targetPath);
			try
			{
				if (realSource == this.rootPath || realTarget == this.rootPath)
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.AccessDenied);
				}
				if (File.Exists(realTarget) || Directory.Exists(realTarget))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.AlreadyExists);
				}
				if (!Directory.Exists(Path.GetDirectoryName(realTarget)))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.DirectoryNotFound);
				}

				if (Directory.Exists(realSource))
				{
					Directory.Move(realSource, realTarget);
				}
				else if (File.Exists(realSource))
				{
					File.Move(realSource, realTarget, false);
				}
				else
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.PathNotFound);
				}
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		void IpocFileSystem.CopyFile(string sourcePath, string targetPath)
		{
			string realSource = this.GetRealPath(sourcePath);
			string realTarget = this.GetRealPath(targetPath);
			try
			{
				if (Directory.Exists(realSource))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.NotAFile);
				}
				if (!File.Exists(realSource))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.PathNotFound);
				}
				if (File.Exists(realTarget) || Directory.Exists(realTarget))
				{
					throw new VirtualFileSystemException(FileSystemErrorCode.AlreadyExists);
				}
				File.Copy(realSource, realTarget, false);
			}
			catch (Exception error) when (IsFileSystemError(error))
			{
				throw CreateError(error);
			}
		}

		PathSemanticsInfo IpocFileSystem.GetPathSemantics()
		{
			return this.semantics;
		}

		/// <summary>
		/// Maps a virtual path to the real path under the root, or throws VirtualFileSystemException
		/// (InvalidPath) when it cannot be mapped.
		/// </summary>
		private string GetRealPath(string path)
		{
			string realPath;
			if (!this.TryGetRealPath(path, out realPath))
			{
				throw new VirtualFileSystemException(FileSystemErrorCode.InvalidPath);
			}
			return realPath;
		}

		/// <summary>
		/// Maps a virtual path to the real path under the root. The path is normalised from "/"
		/// first, so ".." stops at the root and a relative path counts from the root; a part
		/// holding a character the local system does not allow in a name (a backslash or a colon
		/// on Windows) makes the path invalid. A backslash counts as a separator when the settings
		/// accept Windows paths.
		/// </summary>
		private bool TryGetRealPath(string path, out string realPath)
		{
			realPath = null;
			if (path == null)
			{
				return false;
			}

			if (this.settings.AcceptWindowsPaths)
			{
				path = path.Replace('\\', '/');
			}

			string virtualPath = this.semantics.Resolve("/", path);
			string[] parts = virtualPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			string result = this.rootPath;
			foreach (string part in parts)
			{
				if (part.IndexOfAny(InvalidNameChars) >= 0)
				{
					return false;
				}
				result = Path.Join(result, part);
			}

			// A last check on the full path: Windows trims trailing dots and spaces from names,
			// so only the normalised result shows where the path really leads.
			string fullPath;
			try
			{
				fullPath = Path.GetFullPath(result);
			}
			catch (Exception error) when (error is ArgumentException || error is NotSupportedException || error is PathTooLongException)
			{
				return false;
			}
			if (fullPath.Length > Path.GetPathRoot(fullPath).Length)
			{
				fullPath = Path.TrimEndingDirectorySeparator(fullPath);
			}

			StringComparison comparison = this.semantics.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			string rootPrefix = Path.EndsInDirectorySeparator(this.rootPath) ? this.rootPath : this.rootPath + Path.DirectorySeparatorChar;
			if (!string.Equals(fullPath, this.rootPath, comparison) && !fullPath.StartsWith(rootPrefix, comparison))
			{
				return false;
			}

			realPath = fullPath;
			return true;
		}

		private static ItemInfo CreateItem(FileSystemInfo info, string name)
		{
			FileInfo file = info as FileInfo;
			return new ItemInfo(
				file != null ? ItemType.File : ItemType.Directory,
				name,
				file != null ? file.Length : 0L,
				info.CreationTime,
				info.LastWriteTime,
				info.Attributes);
		}

		private static bool IsFileSystemError(Exception error)
		{
			return error is IOException
				|| error is UnauthorizedAccessException
				|| error is SecurityException
				|| error is ArgumentException
				|| error is NotSupportedException;
		}

		/// <summary>
		/// Turns a System.IO failure into VirtualFileSystemException; the message never shows the
		/// real path.
		/// </summary>
		private static VirtualFileSystemException CreateError(Exception error)
		{
			FileSystemErrorCode code;
			if (error is FileNotFoundException)
			{
				code = FileSystemErrorCode.PathNotFound;
			}
			else if (error is DirectoryNotFoundException)
			{
				code = FileSystemErrorCode.DirectoryNotFound;
			}
			else if (error is UnauthorizedAccessException || error is SecurityException)
			{
				code = FileSystemErrorCode.AccessDenied;
			}
			else if (error is PathTooLongException || error is ArgumentException || error is NotSupportedException)
			{
				code = FileSystemErrorCode.InvalidPath;
			}
			else
			{
				code = FileSystemErrorCode.OperationFailed;
			}
			return new VirtualFileSystemException(code, error);
		}

		/// <summary>
		/// Directory read item by item from the enumeration of the real folder.
		/// </summary>
		private sealed class LocalDirectory : IpocDirectory
		{
			private readonly IEnumerator<FileSystemInfo> entries;
			private readonly bool showHidden;

			public LocalDirectory(IEnumerator<FileSystemInfo> entries, bool showHidden)
			{
				this.entries = entries;
				this.showHidden = showHidden;
			}

			public ItemInfo Read()
			{
				try
				{
					while (this.entries.MoveNext())
					{
						FileSystemInfo info = this.entries.Current;
						if (!this.showHidden && (info.Attributes & FileAttributes.Hidden) != 0)
						{
							continue;
						}
						return CreateItem(info, info.Name);
					}
					return null;
				}
				catch (Exception error) when (IsFileSystemError(error))
				{
					throw CreateError(error);
				}
			}

			public void Close(bool completed)
			{
				this.entries.Dispose();
			}
		}
	}
}
