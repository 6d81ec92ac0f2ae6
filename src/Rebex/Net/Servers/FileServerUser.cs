using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using wstin;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// A user of a <see cref="FileServer"/> with a password and a root folder on the local disk.
	/// </summary>
	public class FileServerUser : ServerUser
	{
		private readonly string rootPath;

		/// <summary>
		/// Creates a user.
		/// </summary>
		/// <param name="userName">User name.</param>
		/// <param name="password">Password.</param>
		/// <param name="rootPath">Local folder that becomes the user's root directory "/".</param>
		public FileServerUser(string userName, string password, string rootPath)
			: base(userName)
		{
			if (password == null)
			{
				throw new ArgumentNullException("password");
			}
			if (string.IsNullOrEmpty(rootPath))
			{
				throw new ArgumentException("Root path must not be empty.", "rootPath");
			}
			this.Password = password;
			this.rootPath = rootPath;
			this.CustomTexts = new Dictionary<string, object>();
		}

		/// <summary>
		/// Gets or sets the password; a password change through the server sets it.
		/// </summary>
		internal string Password { get; set; }

		/// <summary>
		/// Gets or sets the second-factor check: it receives the code the client sent and tells
		/// whether it is right (null: no decision). Null (the default) means no second factor.
		/// </summary>
		internal Func<string, Task<bool?>> CodeCheck { get; set; }

		/// <summary>
		/// Custom texts by key ("rejectionMessage", "instruction", "prompt", "name"); empty by
		/// default.
		/// </summary>
		internal IDictionary<string, object> CustomTexts { get; private set; }

		/// <summary>
		/// Returns the second-factor check, or null when the user has none.
		/// </summary>
		internal Func<string, Task<bool?>> GetCodeCheck()
		{
			return this.CodeCheck;
		}

		/// <summary>
		/// Returns the custom text stored under the key, or the default value when none of that
		/// type is stored.
		/// </summary>
		internal T GetCustomText<T>(string key)
		{
			object value;
			if (this.CustomTexts.TryGetValue(key, out value) && value is T)
			{
				return (T)value;
			}
			return default(T);
		}

		/// <summary>
		/// Creates the file system of a session of this user: the root folder on the local disk.
		/// </summary>
		internal IpocFileSystem CreateFileSystem(FileServer server, ServerSession session, IUserContext context)
		{
			return new LocalFileSystem(this.rootPath, server.Settings);
		}
	}
}
