/*
 * Relays bytes both ways between a connected socket and an SSH channel. umneh must run first: it
 * stores the channel and allocates the 64 KiB receive buffer. csikt then starts the read loop and
 * throws if umneh has not run. Socket data goes through StartReceive and OnReceived to the
 * channel, and back to StartReceive. Channel data arrives through achza and is written with
 * blocking Send calls. The failure paths end in Close, which runs once, closes the socket and
 * channel and raises Closed.
 */
using System;
using System.Net.Sockets;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Servers.Core;

namespace wstin
{
	/// <summary>
	/// Represents a tunnel for port forwarding over a socket.
	/// </summary>
	internal class SocketTunnel : ISubsystem
	{
		/// <summary>
		/// Limits how many synchronously completed receives may chain on one stack. OnReceived
		/// counts them in nestingLevel, and on reaching this limit it hands the next StartReceive
		/// off instead of calling it directly.
		/// </summary>
		private const int MaxNestedCalls = 100;  // HACK: how deep can be nested synchronous calls

		private System.Threading.WaitCallback receiveCallback;

		private readonly string id;
		private readonly int sessionId;
		private readonly ILogWriter debugLog;
		private readonly object syncRoot;

		private readonly Socket socket;
		private IOutgoingChannel channel;

		private byte[] receiveBuffer;
		/// <summary>
		/// Set by Close under syncRoot and read without the lock by the send and receive loops, so
		/// they stop once the tunnel is closed.
		/// </summary>
		private volatile bool isClosed;

		private int nestingLevel;

		private EventHandler<ValueEventArgs<Exception>> closedHandler;

		/// <summary>
		/// Occurs when tunnel is shut down.
		/// </summary>
		public event EventHandler<ValueEventArgs<Exception>> Closed
		{
			// Lock-free add: if another thread replaced closedHandler between the read and
			// CompareExchange, the loop retries with the new value so no subscription is lost.
			add
			{
				EventHandler<ValueEventArgs<Exception>> current = closedHandler, previous;
				do
				{
					previous = current;
					EventHandler<ValueEventArgs<Exception>> combined = (EventHandler<ValueEventArgs<Exception>>)System.Delegate.Combine(previous, value);
					current = System.Threading.Interlocked.CompareExchange(ref closedHandler, combined, previous);
				}
				while(current != previous);
			}
			remove
			{
				EventHandler<ValueEventArgs<Exception>> current = closedHandler, previous;
				do
				{
					previous = current;
					EventHandler<ValueEventArgs<Exception>> combined = (EventHandler<ValueEventArgs<Exception>>)System.Delegate.Remove(previous, value);
					current = System.Threading.Interlocked.CompareExchange(ref closedHandler, combined, previous);
				}
				while(current != previous);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SocketTunnel"/> class using the specified
		/// parameters.
		/// </summary>
		/// <param name="id">Tunnel ID.</param>
		/// <param name="socket">Socket that will be tunneled.</param>
		/// <param name="sessionId">SSH session ID.</param>
		/// <param name="debugLog">Debug log.</param>
		public SocketTunnel(string id, Socket socket, int sessionId, ILogWriter debugLog)
		{
			this.id = id;
			this.sessionId = sessionId;
			this.syncRoot = new object();
			this.socket = socket;
			this.debugLog = debugLog;
			this.nestingLevel = 0;
		}

		private void Log(LogLevel level, string message, params object[] args)
		{
			if(this.debugLog != null && this.debugLog.Level <= level)
			{
				this.debugLog.Write(level, typeof(TunnelingModule), this.sessionId, "Tunnel", StringUtil.viaen(message, args));
			}
		}

		#region Tunnel implementation

		int ISubsystem.vuvpo
		{
			get { return 64 * 1024; }
		}

		string ISubsystem.lveak
		{
			get { return this.id; }
		}

		void ISubsystem.lukvp()
		{
			try
			{
				this.socket.Shutdown(SocketShutdown.Send);
				this.Log(LogLevel.Debug, "Tunnel closed by the other side.");
			}
			catch(Exception e)
			{
				this.Close(e);
			}
		}

		void ISubsystem.umneh(IOutgoingChannel channel, string info)
		{
			// A second call throws, so the channel and buffer are set exactly once.
			if(this.channel != null) throw new InvalidOperationException("Already initialized.");

			this.channel = channel;

			this.receiveBuffer = new byte[64 * 1024];
			this.Log(LogLevel.Debug, "Tunnel initialized.");
		}

		void ISubsystem.achza(byte[] buffer, int offset, int count)
		{
			if(this.isClosed) return;

			if(!this.socket.Connected)
			{
				this.Close(null);
				return;
			}

			if(count > 0) this.Log(LogLevel.Debug, "Passing {0} bytes of data received via SSH channel to a socket.", count);

			try
			{
				// Send may write fewer bytes than asked, so offset and count advance until all are
				// written or the tunnel closes; e.g. 100 bytes may go out as 60 then 40.
				while(count > 0)
				{
					if(this.isClosed) return;

					int size = this.socket.Send(buffer, offset, count, SocketFlags.None);

					offset += size;
					count -= size;

					this.Log(LogLevel.Verbose, "Passed {0} bytes of data received via SSH channel to a socket.", size);
				}
			}
			catch(Exception e)
			{
				this.Close(e);
			}
		}

		void ISubsystem.kpqjf(string name, int code, int value)
		{
			// ignored
		}

		void ISubsystem.zagmk()
		{
			this.Close(null);
		}

		public void Close(Exception error)
		{
			// Only the first caller gets past this check; later or concurrent calls return without
			// closing again or raising Closed.
			lock(this.syncRoot)
			{
				if(this.isClosed) return;
				this.isClosed = true;
			}

			// Errors from closing the socket are ignored and errors from closing the channel are
			// only logged, so neither stops the rest of the shutdown.
			try { this.socket.Close(); }
			catch { }

			try { this.channel.Close(null); }
			catch(Exception e) { this.Log(LogLevel.Error, "Error when closing channel: {0}", e); }

			// An ObjectDisposedException caused by accessing an already closed socket
			// while the tunnel is closing is not reported as an error.
			if (error is ObjectDisposedException)
				error = null;

			// The handler is copied to a local first, so a concurrent remove cannot make it null
			// between the check and the call.
			var closed = this.closedHandler;
			if(closed != null)
			{
				closed(this, new ValueEventArgs<Exception>(error));
			}

			this.Log(LogLevel.Debug, "Shutting down tunnel.");
		}

		void ISubsystem.csikt()
		{
			// Requires umneh to have run, since StartReceive uses the channel and the buffer it
			// creates.
			if(this.channel == null) throw new InvalidOperationException("Not initialized.");

			this.Log(LogLevel.Debug, "Starting tunnel.");

			this.StartReceive();
		}

		#endregion Tunnel implementation

		private void StartReceive()
		{
			if(this.isClosed) return;

			if(!this.socket.Connected)
			{
				this.Close(null);
				return;
			}

			try
			{
				this.socket.BeginReceive(this.receiveBuffer, 0, this.receiveBuffer.Length, SocketFlags.None, this.OnReceived, null);
			}
			catch(Exception e)
			{
				this.Close(e);
			}
		}

		private void OnReceived(IAsyncResult result)
		{
			// increase or reset nested synchronous calls counter
			if(result.CompletedSynchronously)
				this.nestingLevel++;
			else
				this.nestingLevel = 0;

			int size;
			try { size = this.socket.EndReceive(result); }
			catch(Exception e)
			{
				this.Close(e);
				return;
			}

			// A zero-byte read means the peer closed its sending side, so the tunnel closes
			// without an error.
			if(size == 0)
			{
				this.Close(null);
				return;
			}

			this.Log(LogLevel.Debug, "Passing {0} bytes of data received via socket to an SSH channel.", size);

			try
			{
				// channel.Send may accept part of the data or none; the loop keeps offering the
				// rest, and the buffer is not reused until it finishes.
				bool stalled = false;
				int stallStart = 0;
				int offset = 0;
				while(size > 0)
				{
					if(this.isClosed) return;

					int passed = this.channel.Send(this.receiveBuffer, offset, size);

					offset += passed;
					size -= passed;

					// some data was not written - wait a while and try it again
					if(passed == 0)
					{
						if(stalled)
						{
							// Gives up once 180000 ms (three minutes) have passed since the first
							// zero-byte Send for this chunk; the thrown exception is caught below
							// and closes the tunnel.
							if(Environment.TickCount - stallStart > 180000)
							{
								throw new ChannelException("Timed out while sending data.");
							}
						}
						else
						{
							stallStart = Environment.TickCount;
							stalled = true;
						}

						System.Threading.Thread.Sleep(1);
					}
					else
					{
						this.Log(LogLevel.Verbose, "Passed {0} bytes of data received via socket to an SSH channel.", passed);
					}
				}
			}
			catch(Exception e)
			{
				this.Close(e);
				return;
			}

			// ask for the next receive operation only if max nesting level is not reached
			if(this.nestingLevel < MaxNestedCalls)
			{
				this.StartReceive();
			}
			else
			{
				this.Log(LogLevel.Debug, "Max limit of nested receive operations has been reached. The next receive operation will be posted to the ThreadPool.");

				// The counter is reset, and the next receive starts from ContinueReceive via
				// vhzej.nwzcx rather than by a direct call here, which ends the current chain of
				// nested calls.
				this.nestingLevel = 0;
				this.receiveCallback = this.receiveCallback ?? new System.Threading.WaitCallback(this.ContinueReceive);
				vhzej.nwzcx(this.receiveCallback);
			}
		}

		private void ContinueReceive(object state)
		{
			this.StartReceive();
		}
	}
}
