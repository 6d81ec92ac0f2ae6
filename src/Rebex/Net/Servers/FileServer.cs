using System.Collections.Generic;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// A file server with its users.
	/// </summary>
	public class FileServer : Server
	{
		/// <summary>
		/// Creates a file server with default settings and no users.
		/// </summary>
		public FileServer()
		{
			this.Settings = new FileServerSettings(this);
			this.Users = new List<FileServerUser>();
		}

		/// <summary>
		/// Gets the server settings.
		/// </summary>
		public new FileServerSettings Settings
		{
			get
			{
				return (FileServerSettings)base.Settings;
			}
			private set
			{
				base.Settings = value;
			}
		}

		/// <summary>
		/// Gets the users.
		/// </summary>
		public IList<FileServerUser> Users { get; private set; }

		/// <summary>
		/// Called when settings replace their SSH parameters or their Diffie-Hellman cache.
		/// </summary>
		internal void OnSettingsChanged()
		{
			this.Log(LogLevel.Debug, "Settings changed.");
		}
	}
}
