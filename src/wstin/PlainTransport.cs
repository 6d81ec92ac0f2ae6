/*
 * Wraps a connected socket as an unencrypted channel. Receives and sends pass straight to the
 * socket with the caller's token. Shutdown and disposal act on that same socket.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// A plain (unencrypted) channel over a connected socket, which it owns.
	/// </summary>
	internal class PlainTransport : ITransport
	{
		private readonly Socket socket;

		public PlainTransport(Socket socket)
		{
			if (socket == null)
			{
				throw new ArgumentNullException("socket");
			}
			this.socket = socket;
		}

		public Task<int> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
		{
			// AsTask turns the socket's ValueTask into the Task that the interface returns.
			return this.socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken).AsTask();
		}

		public Task<int> SendAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
		{
			return this.socket.SendAsync(buffer, SocketFlags.None, cancellationToken).AsTask();
		}

		public Task ShutdownAsync()
		{
			// Only the sending side is shut down, so the peer sees end of data while this side can
			// still receive. The socket stays open until DisposeAsync.
			this.socket.Shutdown(SocketShutdown.Send);
			return Task.CompletedTask;
		}

		public ValueTask DisposeAsync()
		{
			this.socket.Dispose();
			return default(ValueTask);
		}
	}
}
