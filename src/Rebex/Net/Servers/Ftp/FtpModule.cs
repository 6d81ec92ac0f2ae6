using Rebex.Net.Servers.Core;
using wstin;

namespace Rebex.Net.Servers.Ftp
{
	/// <summary>
	/// FTP module.
	/// </summary>
	/// <exclude />
	[System.Reflection.Obfuscation(Exclude = true)]
	class FtpModule : ServerModule
	{
		readonly SslMode sslMode;

		/// <summary>
		/// The default constructor.
		/// </summary>
		/// <param name="mode">SSL mode.</param>
		public FtpModule(SslMode mode) : base("FTP")
		{
			sslMode = mode;
		}

		/// <summary>
		/// Creates a new submodule instance for the given server.
		/// </summary>
		/// <param name="server">The server to create a new submodule instance for.</param>
		/// <returns>Returns the new submodule instance.</returns>
		/// <exclude />
		protected internal override ServerModuleHost CreateHost(Rebex.Net.Servers.Core.Server server)
		{
			return new FtpModuleHost(server, this, sslMode);
		}

		/// <summary>
		/// Gets the default port number specified for the service.
		/// </summary>
		/// <returns>The default port number specified for the service.</returns>
		public override int GetDefaultPort()
		{
			// Implicit TLS listens on 990, where the session starts with TLS; every other mode
			// uses 21.
			if (sslMode == SslMode.Implicit)
				return 990;
			return 21;
		}
	}
}
