using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Socket helpers.
	/// </summary>
	internal static class SocketUtil
	{
		/// <summary>
		/// The socket error code as a number (10054 is a connection reset).
		/// </summary>
		public static int GetErrorCode(SocketException error)
		{
			return (int)error.SocketErrorCode;
		}

		/// <summary>
		/// Whether the error means that the connection is gone.
		/// </summary>
		public static bool IsConnectionLost(SocketException error)
		{
			switch (error.SocketErrorCode)
			{
				case SocketError.ConnectionReset:
				case SocketError.ConnectionAborted:
				case SocketError.NetworkReset:
				case SocketError.NotConnected:
				case SocketError.Shutdown:
				case SocketError.Disconnecting:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Sends all the data.
		/// </summary>
		public static async Task SendAllAsync(Socket socket, ArraySegment<byte> data)
		{
			while (data.Count > 0)
			{
				int sent = await socket.SendAsync(data, SocketFlags.None).ConfigureAwait(false);
				if (sent <= 0)
				{
					break;
				}
				data = data.Slice(sent);
			}
		}
	}
}
