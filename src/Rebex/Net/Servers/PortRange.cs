using System.Net;
using System.Net.Sockets;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Range of local ports for FTP data connections.
	/// </summary>
	public class PortRange
	{
		private static readonly PortRange any = new PortRange();

		private PortRange()
		{
		}

		/// <summary>
		/// Gets the range that lets the system choose any free port.
		/// </summary>
		public static PortRange Any
		{
			get
			{
				return any;
			}
		}

		/// <summary>
		/// Binds the socket to a port of this range on the given address.
		/// </summary>
		/// <returns>The bound port, or 0 when no port could be bound.</returns>
		internal int Bind(Socket socket, IPAddress address)
		{
			try
			{
				socket.Bind(new IPEndPoint(address, 0));
			}
			catch (SocketException)
			{
				return 0;
			}
			return ((IPEndPoint)socket.LocalEndPoint).Port;
		}
	}
}
