using System;
using System.Threading;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// A connected byte channel: a plain socket (<see cref="PlainTransport"/>) or a TLS socket
	/// (<see cref="Rebex.Net.TlsSocket"/>).
	/// </summary>
	internal interface ITransport
	{
		/// <summary>
		/// Receives data; returns 0 when the other side has closed the connection.
		/// </summary>
		Task<int> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken);

		/// <summary>
		/// Sends data; returns the number of bytes sent.
		/// </summary>
		Task<int> SendAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken);

		/// <summary>
		/// Ends sending (TLS close_notify first, when secured); receiving stays open.
		/// </summary>
		Task ShutdownAsync();

		/// <summary>
		/// Releases the channel and closes its socket.
		/// </summary>
		ValueTask DisposeAsync();
	}
}
