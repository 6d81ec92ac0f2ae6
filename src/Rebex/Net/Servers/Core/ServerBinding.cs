using System.Net.Sockets;
using System.Threading.Tasks;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// A module bound to a port of a <see cref="Server"/>.
	/// </summary>
	public sealed class ServerBinding
	{
		internal ServerBinding(int port, ServerModule module)
		{
			this.RequestedPort = port;
			this.Port = port;
			this.Module = module;
		}

		/// <summary>
		/// Gets the port: the requested one, and once the server listens the port it really
		/// listens on (so that port 0 tells the port the system chose).
		/// </summary>
		public int Port { get; internal set; }

		internal int RequestedPort { get; private set; }

		internal ServerModule Module { get; private set; }

		internal ServerModuleHost Host { get; set; }

		internal Socket Listener { get; set; }

		internal Task AcceptLoop { get; set; }
	}
}
