using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// Serves the connections accepted on one binding: it takes each accepted socket and keeps
	/// the sessions it started.
	/// </summary>
	public abstract class ServerModuleHost
	{
		private readonly List<ServerModule> modules;

		/// <summary>
		/// Creates a host for the given server.
		/// </summary>
		protected ServerModuleHost(Server server)
		{
			if (server == null)
			{
				throw new ArgumentNullException("server");
			}
			this.modules = new List<ServerModule>();
		}

		/// <summary>
		/// Adds a module to this host.
		/// </summary>
		protected internal virtual void Add(ServerModule module)
		{
			if (module == null)
			{
				throw new ArgumentNullException("module");
			}
			this.modules.Add(module);
		}

		/// <summary>
		/// Takes over a socket the server accepted; the host closes it when it does not serve it.
		/// </summary>
		protected internal abstract void OnAccepted(Socket socket);

		/// <summary>
		/// Returns the live sessions of this host.
		/// </summary>
		internal abstract IEnumerable<ServerSession> GetSessions();

		/// <summary>
		/// Closes all sessions of this host.
		/// </summary>
		internal abstract void CloseAllSessions();
	}
}
