/*
 * Two IpocFileSystem implementations. EmptyFileSystem exposes nothing but a root directory, so any
 * session using it can list "/" and nothing more. ImpersonatedFileSystem is a decorator: it runs
 * each call to an inner file system inside a caller-supplied impersonation delegate. Directories
 * it loads are wrapped in ImpersonatedDirectory, so later Read and Close calls on them pass
 * through the same delegate.
 */
using System;
using Rebex.IO;

namespace wstin
{
	/// <summary>
	/// File system containing only the root directory: every other path and every write operation
	/// fails with PathNotFound (no such file or directory).
	/// </summary>
	internal class EmptyFileSystem : IpocFileSystem
	{
		/// <summary>
		/// One instance, shared by every EmptyFileSystem, that GetPathSemantics hands out
		/// unchanged.
		/// </summary>
		private static readonly PathSemanticsInfo Semantics = new PathSemanticsInfo('/', '/', true);

		/// <summary>
		/// A fresh exception is built for each throw, and every failing member uses this one error
		/// code, so creating "/a" or deleting "/" fails the same way as reading a missing file.
		/// </summary>
		private static Exception CreateNotFoundException()
		{
			return new VirtualFileSystemException(FileSystemErrorCode.PathNotFound);
		}

		IpocDirectory IpocFileSystem.LoadDirectory(string path)
		{
			throw CreateNotFoundException();
		}

		VirtualFileStream IpocFileSystem.OpenFileStream(string path, VirtualFileMode mode, ItemPermission permissions)
		{
			throw CreateNotFoundException();
		}

		void IpocFileSystem.CreateDirectory(string path)
		{
			throw CreateNotFoundException();
		}

		void IpocFileSystem.DeleteFile(string path)
		{
			throw CreateNotFoundException();
		}

		void IpocFileSystem.DeleteDirectory(string path)
		{
			throw CreateNotFoundException();
		}

		ItemInfo IpocFileSystem.GetItemInfo(string path)
		{
			// Only the exact string "/" matches; paths such as "" or "//" are reported as not
			// found. Unlike other file systems this one throws instead of returning null.
			if (path == "/")
			{
				// The root is reported as a directory named ".", with every other field passed as
				// null.
				return new ItemInfo(ItemType.Directory, ".", null, null, null, null);
			}
			throw CreateNotFoundException();
		}

		void IpocFileSystem.SetItemInfo(string path, ItemInfo info)
		{
			throw CreateNotFoundException();
		}

		void IpocFileSystem.MoveItem(string sourcePath, string targetPath)
		{
			throw CreateNotFoundException();
		}

		void IpocFileSystem.CopyFile(string sourcePath, string targetPath)
		{
			throw CreateNotFoundException();
		}

		PathSemanticsInfo IpocFileSystem.GetPathSemantics()
		{
			return Semantics;
		}
	}
}

namespace Rebex.Net.Servers
{
	using wstin;

	/// <summary>
	/// Wraps a directory so that reading and closing it run inside the impersonation callback.
	/// </summary>
	internal class ImpersonatedDirectory : IpocDirectory, IItemPermissionInfo
	{
		readonly IpocDirectory innerDirectory;
		/// <summary>
		/// Takes a callback, runs it and returns the callback's result as object; for void
		/// operations the callback returns null and that result is ignored.
		/// </summary>
		readonly Func<Func<object>, object> impersonateFunc;

		public ImpersonatedDirectory(IpocDirectory innerDirectory, Func<Func<object>, object> impersonateFunc)
		{
			if (innerDirectory == null)
				throw new ArgumentNullException(nameof(innerDirectory));
			if (impersonateFunc == null)
				throw new ArgumentNullException(nameof(impersonateFunc));

			this.innerDirectory = innerDirectory;
			this.impersonateFunc = impersonateFunc;
		}

		public ItemInfo Read()
		{
			// A null from the inner directory passes through the cast unchanged, so the
			// end-of-listing signal reaches the caller.
			return (ItemInfo)impersonateFunc(() => innerDirectory.Read());
		}

		public void Close(bool completed)
		{
			// The lambda returns null only so that Close fits the Func<object> shape the delegate
			// requires.
			impersonateFunc(() => { innerDirectory.Close(completed); return null; });
		}
	}

	/// <summary>
	/// Unlike ImpersonatedDirectory, this constructor does not check its arguments, so a null inner
	/// file system or delegate surfaces only on the first call.
	/// </summary>
	internal class ImpersonatedFileSystem : IpocFileSystem
	{
		readonly IpocFileSystem innerFileSystem;
		Func<Func<object>, object> impersonateFunc;

		public ImpersonatedFileSystem(IpocFileSystem innerFileSystem, Func<Func<object>, object> impersonateFunc)
		{
			this.innerFileSystem = innerFileSystem;
			this.impersonateFunc = impersonateFunc;
		}

		IpocDirectory IpocFileSystem.LoadDirectory(string path)
		{
			// The directory is loaded under impersonation, and the result is wrapped so that later
			// reads are impersonated too.
			return new ImpersonatedDirectory((IpocDirectory)impersonateFunc(() => innerFileSystem.LoadDirectory(path)), impersonateFunc);
		}

		VirtualFileStream IpocFileSystem.OpenFileStream(string path, VirtualFileMode mode, ItemPermission permissions)
		{
			// Only opening the stream runs inside the callback; the returned stream is not
			// wrapped, so its later reads and writes run outside it.
			return (VirtualFileStream)impersonateFunc(() => innerFileSystem.OpenFileStream(path, mode, permissions));
		}

		void IpocFileSystem.CreateDirectory(string path)
		{
			impersonateFunc(() => { innerFileSystem.CreateDirectory(path); return null; });
		}

		void IpocFileSystem.DeleteFile(string path)
		{
			impersonateFunc(() => { innerFileSystem.DeleteFile(path); return null; });
		}

		void IpocFileSystem.DeleteDirectory(string path)
		{
			impersonateFunc(() => { innerFileSystem.DeleteDirectory(path); return null; });
		}

		ItemInfo IpocFileSystem.GetItemInfo(string path)
		{
			return (ItemInfo)impersonateFunc(() => innerFileSystem.GetItemInfo(path));
		}

		void IpocFileSystem.SetItemInfo(string path, ItemInfo info)
		{
			impersonateFunc(() => { innerFileSystem.SetItemInfo(path, info); return null; });
		}

		void IpocFileSystem.MoveItem(string sourcePath, string targetPath)
		{
			impersonateFunc(() => { innerFileSystem.MoveItem(sourcePath, targetPath); return null; });
		}

		void IpocFileSystem.CopyFile(string sourcePath, string targetPath)
		{
			impersonateFunc(() => { innerFileSystem.CopyFile(sourcePath, targetPath); return null; });
		}

		PathSemanticsInfo IpocFileSystem.GetPathSemantics()
		{
			// Called directly, outside the callback, because it only returns the inner file
			// system's path rules.
			return innerFileSystem.GetPathSemantics();
		}
	}
}
