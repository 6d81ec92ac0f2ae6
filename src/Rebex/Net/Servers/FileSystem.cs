using System;
using Rebex.IO;

namespace wstin
{
	/// <summary>
	/// File system containing only the root directory: every other path and every write operation
	/// fails with wgucs (no such file or directory).
	/// </summary>
	internal class EmptyFileSystem : hcvwl
	{
		private static readonly tpizt Semantics = new tpizt('/', '/', true);

		private static Exception CreateNotFoundException()
		{
			return new yallo(ughkm.wgucs);
		}

		fetxb hcvwl.LoadDirectory(string path)
		{
			throw CreateNotFoundException();
		}

		lftsb hcvwl.OpenFileStream(string path, VirtualFileMode mode, ItemPermission permissions)
		{
			throw CreateNotFoundException();
		}

		void hcvwl.gqmbe(string path)
		{
			throw CreateNotFoundException();
		}

		void hcvwl.DeleteFile(string path)
		{
			throw CreateNotFoundException();
		}

		void hcvwl.uymhp(string path)
		{
			throw CreateNotFoundException();
		}

		nnzse hcvwl.ilkhh(string path)
		{
			// Only the exact string "/" matches; paths such as "" or "//" are reported as not
			// found. Unlike other file systems this one throws instead of returning null.
			if (path == "/")
			{
				return new nnzse(ItemType.Directory, ".", null, null, null, null);
			}
			throw CreateNotFoundException();
		}

		void hcvwl.SetItemInfo(string path, nnzse info)
		{
			throw CreateNotFoundException();
		}

		void hcvwl.ucxhv(string sourcePath, string targetPath)
		{
			throw CreateNotFoundException();
		}

		void hcvwl.CopyFile(string sourcePath, string targetPath)
		{
			throw CreateNotFoundException();
		}

		tpizt hcvwl.itozz()
		{
			// Forward slash is used for every separator role.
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
	internal class ImpersonatedDirectory : fetxb, IItemPermissionInfo
	{
		readonly fetxb innerDirectory;
		readonly Func<Func<object>, object> impersonateFunc;

		public ImpersonatedDirectory(fetxb innerDirectory, Func<Func<object>, object> impersonateFunc)
		{
			if (innerDirectory == null)
				throw new ArgumentNullException(nameof(innerDirectory));
			if (impersonateFunc == null)
				throw new ArgumentNullException(nameof(impersonateFunc));

			this.innerDirectory = innerDirectory;
			this.impersonateFunc = impersonateFunc;
		}

		public nnzse Read()
		{
			return (nnzse)impersonateFunc(() => innerDirectory.Read());
		}

		public void goejr(bool completed)
		{
			impersonateFunc(() => { innerDirectory.goejr(completed); return null; });
		}
	}

	/// <summary>
	/// Runs each file-system call through impersonateFunc, which receives the call as a delegate
	/// and returns its result as an object.
	/// </summary>
	internal class ImpersonatedFileSystem : hcvwl
	{
		readonly hcvwl innerFileSystem;
		Func<Func<object>, object> impersonateFunc;

		public ImpersonatedFileSystem(hcvwl innerFileSystem, Func<Func<object>, object> impersonateFunc)
		{
			// Unlike ImpersonatedDirectory, nulls are not checked here, so a null argument only
			// fails later, on first use.
			this.innerFileSystem = innerFileSystem;
			this.impersonateFunc = impersonateFunc;
		}

		fetxb hcvwl.LoadDirectory(string path)
		{
			// The directory is loaded under impersonation, and the result is wrapped so that later
			// reads are impersonated too.
			return new ImpersonatedDirectory((fetxb)impersonateFunc(() => innerFileSystem.LoadDirectory(path)), impersonateFunc);
		}

		lftsb hcvwl.OpenFileStream(string path, VirtualFileMode mode, ItemPermission permissions)
		{
			// Only opening the stream is impersonated; later reads and writes on the stream run
			// under the caller's identity.
			return (lftsb)impersonateFunc(() => innerFileSystem.OpenFileStream(path, mode, permissions));
		}

		void hcvwl.gqmbe(string path)
		{
			// Void operations return null so they fit the object-returning callback.
			impersonateFunc(() => { innerFileSystem.gqmbe(path); return null; });
		}

		void hcvwl.DeleteFile(string path)
		{
			impersonateFunc(() => { innerFileSystem.DeleteFile(path); return null; });
		}

		void hcvwl.uymhp(string path)
		{
			impersonateFunc(() => { innerFileSystem.uymhp(path); return null; });
		}

		nnzse hcvwl.ilkhh(string path)
		{
			return (nnzse)impersonateFunc(() => innerFileSystem.ilkhh(path));
		}

		void hcvwl.SetItemInfo(string path, nnzse info)
		{
			impersonateFunc(() => { innerFileSystem.SetItemInfo(path, info); return null; });
		}

		void hcvwl.ucxhv(string sourcePath, string targetPath)
		{
			impersonateFunc(() => { innerFileSystem.ucxhv(sourcePath, targetPath); return null; });
		}

		void hcvwl.CopyFile(string sourcePath, string targetPath)
		{
			impersonateFunc(() => { innerFileSystem.CopyFile(sourcePath, targetPath); return null; });
		}

		tpizt hcvwl.itozz()
		{
			// Called directly, without impersonation.
			return innerFileSystem.itozz();
		}
	}
}
