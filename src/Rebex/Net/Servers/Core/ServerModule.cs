using System;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// A protocol module that a server binds to a port.
	/// </summary>
	public abstract class ServerModule
	{
		/// <summary>
		/// Creates a module with the given name.
		/// </summary>
		protected ServerModule(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Module name must not be empty.", "name");
			}
			this.Name = name;
		}

		/// <summary>
		/// Gets the module name.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Creates the host that serves the connections the server accepts for this module.
		/// </summary>
		protected internal abstract ServerModuleHost CreateHost(Server server);

		/// <summary>
		/// Gets the default port number of the module's protocol.
		/// </summary>
		public abstract int GetDefaultPort();
	}
}
