using System;
using System.Threading;
using System.Threading.Tasks;

namespace wstin
{
	/// <summary>
	/// Channel operations under a cancellation token, and a receive with a time limit.
	/// </summary>
	internal static class TransportUtil
	{
		/// <summary>
		/// Receives data; 0 means the other side has closed the connection.
		/// </summary>
		public static Task<int> ReceiveAsync(ITransport channel, ArraySegment<byte> buffer, CancellationToken cancellationToken)
		{
			return channel.ReceiveAsync(buffer, cancellationToken);
		}

		/// <summary>
		/// Sends data; returns the number of bytes the channel took.
		/// </summary>
		public static Task<int> SendAsync(ITransport channel, ArraySegment<byte> buffer, CancellationToken cancellationToken)
		{
			return channel.SendAsync(buffer, cancellationToken);
		}

		/// <summary>
		/// Receives data within the time limit (negative: none); throws <see cref="TimeoutException"/>
		/// when it passes, or <see cref="OperationCanceledException"/> when the token is cancelled.
		/// </summary>
		public static async Task<int> ReceiveWithTimeoutAsync(ITransport channel, ArraySegment<byte> buffer, TimeSpan timeout, CancellationToken cancellationToken)
		{
			using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				if (timeout >= TimeSpan.Zero)
				{
					limit.CancelAfter(timeout);
				}
				try
				{
					return await channel.ReceiveAsync(buffer, limit.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
				{
					throw new TimeoutException("The operation was not completed within the specified time limit.");
				}
			}
		}
	}
}
