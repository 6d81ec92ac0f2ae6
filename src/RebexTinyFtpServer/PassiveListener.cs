/*
 * Hands out listening sockets for passive FTP data connections and matches each incoming
 * connection to the client that reserved it. The port range is split in two: the first ports are a
 * cached segment whose sockets stay open and are shared by several remote addresses at once, and
 * the remaining ports are uncached, with each reservation getting its own socket that is closed
 * after one accept. A caller first calls Reserve, which returns a handle naming the port, and then
 * passes that handle once to AcceptAsync. The handle routes the call to the matching accept path.
 * PassiveListenerPool keeps one PassiveListener per local address, all sharing one range and cache
 * length.
 */
using Rebex.Net;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RebexTinyFtpServer
{
	/// <summary>
	/// Reserve and Dispose share syncRoot for the listener collections, while each cached listener
	/// guards its own registrations with its own SyncRoot.
	/// </summary>
	internal class PassiveListener : IPassiveListener, IDisposable
	{
		private readonly object syncRoot;

		private readonly IPAddress localAddress;

		private readonly PortRange portRange;

		/// <summary>
		/// Covers only the ports after the cached segment, and stays null when every port is
		/// cached.
		/// </summary>
		private readonly PortRange uncachedRange;

		private readonly int firstPort;

		private readonly int lastPort;

		private readonly int cachedCount;

		private readonly int uncachedCount;

		/// <summary>
		/// Null when cachedCount is zero; every use is guarded by that count. Index i holds the
		/// listener for port firstPort + i.
		/// </summary>
		private readonly List<CachedListener> cachedListeners;

		/// <summary>
		/// Null when uncachedCount is zero. Holds the open per-reservation sockets so Dispose can
		/// close them.
		/// </summary>
		private readonly HashSet<UncachedListener> uncachedListeners;

		private readonly AtomicFlag disposed;

		/// <summary>
		/// Called with a connection from an unexpected peer just before that connection is closed.
		/// </summary>
		public Action<Socket> RejectedConnection { get; set; }

		public PassiveListener(IPAddress address, PortRange range, int cachedSegmentLength)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address", "Value cannot be null.");
			}
			if (range == null)
			{
				throw new ArgumentNullException("range", "Value cannot be null.");
			}
			if (cachedSegmentLength < 0)
			{
				throw new ArgumentException("Invalid length.", "cachedSegmentLength");
			}
			this.localAddress = address;
			this.portRange = range;
			this.firstPort = range.FirstPort;
			this.lastPort = range.LastPort;
			// For example, ports 1024 to 1039 with a segment length of 8 give 16 ports: 1024–1031
			// are cached and 1032–1039 are uncached. A segment length of 20 caches all 16 ports,
			// and zero caches none.
			int portCount = 1 + this.lastPort - this.firstPort;
			this.cachedCount = Math.Min(cachedSegmentLength, portCount);
			this.uncachedCount = portCount - this.cachedCount;
			if (this.cachedCount > 0)
			{
				this.cachedListeners = new List<CachedListener>();
			}
			if (this.uncachedCount > 0)
			{
				this.uncachedListeners = new HashSet<UncachedListener>();
				this.uncachedRange = new PortRange(this.firstPort + this.cachedCount, this.lastPort);
			}
			this.disposed = new AtomicFlag();
			this.syncRoot = new object();
		}

		public IListenerHandle Reserve(IPAddress remoteIP)
		{
			this.CheckDisposed();
			if (remoteIP.AddressFamily != this.localAddress.AddressFamily)
			{
				throw new ArgumentException("Invalid address (IPv4/IPv6 mismatch).", "remoteIP");
			}
			// Uncached ports are tried first. If none can be bound, the code falls through to the
			// shared cached ports.
			if (this.uncachedCount > 0)
			{
				bool success = false;
				Socket socket = new Socket(this.localAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					if (PassiveListener.BindAndListen(socket, this.localAddress, this.uncachedRange))
					{
						UncachedListener uncachedListener = new UncachedListener(socket);
						lock (this.syncRoot)
						{
							this.CheckDisposed();
							this.uncachedListeners.Add(uncachedListener);
						}
						success = true;
						return new ListenerHandle(this, uncachedListener, remoteIP, null);
					}
				}
				finally
				{
					// Closes the new socket when binding failed or when CheckDisposed threw after
					// the bind, so no unowned socket is left.
					if (!success)
					{
						socket.Close();
					}
				}
			}
			if (this.cachedCount > 0)
			{
				for (int i = 0; i < this.cachedCount; i++)
				{
					CachedListener listener;
					lock (this.syncRoot)
					{
						this.CheckDisposed();
						// Cached listeners are created lazily and in port order. Because i rises
						// by one and the check runs under the lock, at most one entry is appended
						// per step and index i always maps to port firstPort + i.
						if (this.cachedListeners.Count == i)
						{
							Socket socket = new Socket(this.localAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
							this.cachedListeners.Add(new CachedListener(socket, this.firstPort + i));
						}
						listener = this.cachedListeners[i];
					}
					// Locking the listener makes sure only one thread binds it. A port that cannot
					// be bound stays not listening, so a later Reserve tries it again.
					lock (listener)
					{
						if (!listener.IsListening)
						{
							if (!PassiveListener.BindAndListen(listener.Socket, this.localAddress, listener.Port))
							{
								continue;
							}
							listener.IsListening = true;
						}
					}
					// Null means this port cannot take the address: the listener failed, the
					// address is already waiting, or a wildcard conflicts. The next cached port is
					// then tried.
					TaskCompletionSource<Socket> acceptance = listener.TryRegister(remoteIP);
					if (acceptance != null)
					{
						return new ListenerHandle(this, listener, remoteIP, acceptance);
					}
				}
			}
			// Reached when all uncached and cached options were exhausted.
			throw new ProxySocketException("The specified port range doesn't contain any free ports.", ProxySocketExceptionStatus.ConnectFailure);
		}

		public Task<Socket> AcceptAsync(IListenerHandle handle)
		{
			return this.AcceptAsync(handle, CancellationToken.None);
		}

		public Task<Socket> AcceptAsync(IListenerHandle handle, CancellationToken cancellationToken)
		{
			ListenerHandle listenerHandle = handle as ListenerHandle;
			if (listenerHandle == null)
			{
				throw new ArgumentException("Invalid handle.", "handle");
			}
			if (listenerHandle.Owner == null || listenerHandle.Owner != this)
			{
				throw new ArgumentException("Invalid handle.", "handle");
			}
			// A handle can be used to accept only once; a second call fails even if the first one
			// was cancelled.
			if (!listenerHandle.Used.TrySet())
			{
				throw new ArgumentException("Handle was already used to accept a connection.", "handle");
			}
			UncachedListener uncachedListener = listenerHandle.Listener as UncachedListener;
			if (uncachedListener != null)
			{
				return this.AcceptUncachedAsync(uncachedListener, listenerHandle.RemoteIP, cancellationToken);
			}
			CachedListener cachedListener = listenerHandle.Listener as CachedListener;
			if (cachedListener != null)
			{
				return this.AcceptCachedAsync(cachedListener, listenerHandle.RemoteIP, listenerHandle.Acceptance, cancellationToken);
			}
			throw new ArgumentException("Invalid handle.", "handle");
		}

		private async Task<Socket> AcceptCachedAsync(CachedListener listener, IPAddress remoteIP, TaskCompletionSource<Socket> acceptance, CancellationToken cancellationToken)
		{
			Socket socket = null;
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				// The acceptance may already be finished, for example because another handle's
				// accept loop delivered a socket or the loop failed and faulted it.
				if (acceptance.Task.IsCompleted)
				{
					socket = await acceptance.Task.ConfigureAwait(false);
				}
				else
				{
					// Cancellation completes the acceptance as cancelled. The registration is
					// disposed once the await ends.
					using (cancellationToken.Register(PassiveListener.CancelCompletionSource<Socket>, acceptance))
					{
						// Starts this listener's shared accept loop unless one is already running.
						// The loop is async void, so this call returns at the loop's first await.
						this.AcceptLoop(listener);
						socket = await acceptance.Task.ConfigureAwait(false);
					}
				}
			}
			finally
			{
				// On cancellation or failure, the registration is removed so the address can
				// reserve this port again.
				if (socket == null)
				{
					listener.TryUnregister(remoteIP);
				}
			}
			return socket;
		}

		private static void CancelCompletionSource<T>(object completionSource)
		{
			((TaskCompletionSource<T>)completionSource).TrySetCanceled();
		}

		/// <summary>
		/// Runs at most one loop per cached listener, guarded by AcceptLoopRunning. The loop stops
		/// and clears the flag under SyncRoot once no registrations remain, so a later TryRegister
		/// followed by AcceptLoop starts a new loop.
		/// </summary>
		private async void AcceptLoop(CachedListener listener)
		{
			if (!listener.AcceptLoopRunning.TrySet())
			{
				return;
			}
			Socket socket = null;
			try
			{
				while (true)
				{
					lock (listener.SyncRoot)
					{
						if (listener.Acceptances.Count == 0)
						{
							listener.AcceptLoopRunning.Reset();
							return;
						}
					}
					socket = await listener.Socket.AcceptSocketAsync().ConfigureAwait(false);
					IPEndPoint remoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
					// Looks up the waiter by the peer's address first and then by the wildcard
					// entry of that family. A peer with neither is rejected.
					TaskCompletionSource<Socket> acceptance = listener.TryUnregister(remoteEndPoint.Address);
					if (acceptance != null)
					{
						acceptance.TrySetResult(socket);
						// Ownership has passed to the waiter, so clearing the variable keeps the
						// catch block from closing a delivered socket.
						socket = null;
						continue;
					}
					this.Reject(socket);
					socket = null;
				}
			}
			catch (Exception ex)
			{
				if (socket != null)
				{
					try
					{
						socket.Close();
					}
					catch
					{
					}
				}
				// Any accept error faults every waiter and marks the listener failed, so
				// TryRegister refuses new registrations on it.
				lock (listener.SyncRoot)
				{
					listener.Failed = true;
					try
					{
						foreach (TaskCompletionSource<Socket> waiting in listener.Acceptances.Values)
						{
							waiting.TrySetException(ex);
						}
						listener.Acceptances.Clear();
					}
					catch
					{
					}
				}
				try
				{
					listener.Close();
				}
				catch
				{
				}
				// Swaps in a fresh unbound listener at the same index, so the next Reserve binds
				// the port again. For example, port 1027 with firstPort 1024 goes to index 3. The
				// swap is skipped after Dispose, which has already cleared the list.
				lock (this.syncRoot)
				{
					if (this.disposed.IsNotSet)
					{
						Socket replacement = new Socket(this.localAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
						this.cachedListeners[listener.Port - this.firstPort] = new CachedListener(replacement, listener.Port);
					}
				}
			}
		}

		/// <summary>
		/// Accepts on a reservation's own socket and rejects peers whose address differs from
		/// remoteIP, unless remoteIP is the wildcard. The finally block always closes the listening
		/// socket and removes it from the set, so each reservation yields at most one connection.
		/// </summary>
		private async Task<Socket> AcceptUncachedAsync(UncachedListener listener, IPAddress remoteIP, CancellationToken cancellationToken)
		{
			bool handedOver = false;
			Socket socket = null;
			try
			{
				while (true)
				{
					cancellationToken.ThrowIfCancellationRequested();
					socket = await this.AcceptWithCancellationAsync(listener.Socket, cancellationToken).ConfigureAwait(false);
					if (((IPEndPoint)socket.RemoteEndPoint).Address.Equals(remoteIP) || this.IsAny(remoteIP))
					{
						handedOver = true;
						return socket;
					}
					this.Reject(socket);
					socket = null;
				}
			}
			finally
			{
				try
				{
					listener.Close();
				}
				catch
				{
				}
				try
				{
					lock (this.syncRoot)
					{
						this.uncachedListeners.Remove(listener);
					}
				}
				catch
				{
				}
				// Closes an accepted connection that was not returned to the caller.
				if (!handedOver && socket != null)
				{
					try
					{
						socket.Close();
					}
					catch
					{
					}
				}
			}
		}

		private bool IsAny(IPAddress remoteIP)
		{
			return PassiveListener.IsAny(remoteIP, this.localAddress.AddressFamily);
		}

		/// <summary>
		/// True only for the unspecified address of the given family. An IPv4 Any checked against
		/// the IPv6 family gives false.
		/// </summary>
		internal static bool IsAny(IPAddress address, AddressFamily addressFamily)
		{
			if (addressFamily == AddressFamily.InterNetwork)
			{
				return address.Equals(IPAddress.Any);
			}
			return addressFamily == AddressFamily.InterNetworkV6 && address.Equals(IPAddress.IPv6Any);
		}

		private void Reject(Socket socket)
		{
			Action<Socket> action = this.RejectedConnection;
			if (action != null)
			{
				action(socket);
			}
			try
			{
				socket.Close();
			}
			catch
			{
			}
		}

		/// <summary>
		/// If the await ends without a socket, for example through cancellation, a continuation on
		/// the still-pending accept closes any socket it yields later.
		/// </summary>
		private async Task<Socket> AcceptWithCancellationAsync(Socket listeningSocket, CancellationToken cancellationToken)
		{
			Task<Socket> acceptTask = listeningSocket.AcceptSocketAsync();
			Socket socket = null;
			try
			{
				socket = await acceptTask.WithCancellation(cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				if (socket == null)
				{
					acceptTask.AfterCompletion(task => PassiveListener.CloseAcceptedSocket((Task<Socket>)task)).Forget();
				}
			}
			return socket;
		}

		private static void CloseAcceptedSocket(Task<Socket> task)
		{
			// A faulted or cancelled accept has no socket to close.
			if (!task.IsFaulted && !task.IsCanceled)
			{
				task.Result.Close();
			}
		}

		private static bool BindAndListen(Socket socket, IPAddress localAddress, PortRange portRange)
		{
			// Listening starts only when the range helper reports a successful bind. False lets
			// Reserve move on to the cached ports.
			if (portRange.BindAndBacklog(socket, localAddress))
			{
				// Asks for the largest backlog the system allows.
				socket.Listen(int.MaxValue);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Binds a cached listener to its one fixed port.
		/// </summary>
		private static bool BindAndListen(Socket socket, IPAddress localAddress, int port)
		{
			if (PortRange.BindExclusively(socket, localAddress, port))
			{
				socket.Listen(int.MaxValue);
				return true;
			}
			return false;
		}

		private void CheckDisposed()
		{
			if (this.disposed.IsSet)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}
		}

		public void Dispose()
		{
			// Only the first call does any work. Closing the sockets makes pending accepts fail,
			// and the accept loop then skips replacement because the disposed flag is set.
			if (!this.disposed.TrySet())
			{
				return;
			}
			lock (this.syncRoot)
			{
				if (this.cachedCount > 0)
				{
					foreach (CachedListener listener in this.cachedListeners)
					{
						try
						{
							listener.Close();
						}
						catch
						{
						}
					}
					this.cachedListeners.Clear();
				}
				if (this.uncachedCount > 0)
				{
					foreach (UncachedListener uncachedListener in this.uncachedListeners)
					{
						try
						{
							uncachedListener.Close();
						}
						catch
						{
						}
					}
					this.uncachedListeners.Clear();
				}
			}
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}", this.localAddress, this.portRange);
		}

		/// <summary>
		/// Carries the owner, used to reject handles from other instances, along with the listener
		/// and the remote address. The acceptance is set only for cached listeners.
		/// </summary>
		private class ListenerHandle : IListenerHandle
		{
			private readonly PassiveListener owner;

			private readonly ListenerBase listener;

			private readonly IPAddress remoteIP;

			private readonly TaskCompletionSource<Socket> acceptance;

			public PassiveListener Owner
			{
				get
				{
					return this.owner;
				}
			}

			public ListenerBase Listener
			{
				get
				{
					return this.listener;
				}
			}

			/// <summary>
			/// Read from the bound socket, so it gives the port actually bound within the range.
			/// </summary>
			public int Port
			{
				get
				{
					return ((IPEndPoint)this.listener.Socket.LocalEndPoint).Port;
				}
			}

			public IPAddress Address
			{
				get
				{
					return ((IPEndPoint)this.listener.Socket.LocalEndPoint).Address;
				}
			}

			public IPAddress RemoteIP
			{
				get
				{
					return this.remoteIP;
				}
			}

			public TaskCompletionSource<Socket> Acceptance
			{
				get
				{
					return this.acceptance;
				}
			}

			public readonly AtomicFlag Used = new AtomicFlag();

			public ListenerHandle(PassiveListener owner, ListenerBase listener, IPAddress remoteIP, TaskCompletionSource<Socket> socketAccepted = null)
			{
				this.owner = owner;
				this.listener = listener;
				this.remoteIP = remoteIP;
				this.acceptance = socketAccepted;
			}
		}

		private abstract class ListenerBase
		{
			public Socket Socket { get; private set; }

			public ListenerBase(Socket listener)
			{
				this.Socket = listener;
			}

			public void Close()
			{
				this.Socket.Close();
			}
		}

		private class UncachedListener : ListenerBase
		{
			public UncachedListener(Socket listener) : base(listener)
			{
			}
		}

		private class CachedListener : ListenerBase
		{
			private readonly int port;

			private readonly AtomicFlag acceptLoopRunning;

			private readonly Dictionary<IPAddress, TaskCompletionSource<Socket>> acceptances;

			public int Port
			{
				get
				{
					return this.port;
				}
			}

			public AtomicFlag AcceptLoopRunning
			{
				get
				{
					return this.acceptLoopRunning;
				}
			}

			public bool IsListening { get; set; }

			public bool Failed { get; set; }

			/// <summary>
			/// The acceptances dictionary doubles as the lock object, so TryRegister, TryUnregister
			/// and the accept loop all serialise on it.
			/// </summary>
			public object SyncRoot
			{
				get
				{
					return this.acceptances;
				}
			}

			public Dictionary<IPAddress, TaskCompletionSource<Socket>> Acceptances
			{
				get
				{
					return this.acceptances;
				}
			}

			public CachedListener(Socket listener, int port) : base(listener)
			{
				this.port = port;
				this.acceptLoopRunning = new AtomicFlag();
				this.acceptances = new Dictionary<IPAddress, TaskCompletionSource<Socket>>();
			}

			public TaskCompletionSource<Socket> TryRegister(IPAddress remoteIP)
			{
				lock (this.SyncRoot)
				{
					if (this.Failed || this.acceptances.ContainsKey(remoteIP) || (PassiveListener.IsAny(remoteIP, this.Socket.AddressFamily) && this.acceptances.Count > 0) || this.acceptances.ContainsKey(this.Socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any))
					{
						return null;
					}
					TaskCompletionSource<Socket> acceptance = new TaskCompletionSource<Socket>();
					this.acceptances.Add(remoteIP, acceptance);
					return acceptance;
				}
			}

			/// <summary>
			/// Removes and returns the exact-address entry, or else the wildcard entry of the
			/// address's family. It returns null when neither exists.
			/// </summary>
			public TaskCompletionSource<Socket> TryUnregister(IPAddress remoteIP)
			{
				lock (this.SyncRoot)
				{
					TaskCompletionSource<Socket> acceptance;
					if (this.acceptances.TryGetValue(remoteIP, out acceptance))
					{
						this.acceptances.Remove(remoteIP);
					}
					else if (remoteIP.AddressFamily == AddressFamily.InterNetwork)
					{
						if (this.acceptances.TryGetValue(IPAddress.Any, out acceptance))
						{
							this.acceptances.Remove(IPAddress.Any);
						}
					}
					else if (remoteIP.AddressFamily == AddressFamily.InterNetworkV6 && this.acceptances.TryGetValue(IPAddress.IPv6Any, out acceptance))
					{
						this.acceptances.Remove(IPAddress.IPv6Any);
					}
					return acceptance;
				}
			}
		}
	}

	/// <summary>
	/// Keeps one listener per local address, created on first request, with all of them sharing the
	/// same range and cache length.
	/// </summary>
	internal class PassiveListenerPool : IDisposable
	{
		internal const int DefaultCachedSegmentLength = 8;

		private readonly PortRange range;

		private readonly int cachedSegmentLength;

		private readonly Dictionary<IPAddress, PassiveListener> listeners;

		private readonly AtomicFlag disposed;

		public PassiveListenerPool(PortRange range, int cachedSegmentLength = DefaultCachedSegmentLength)
		{
			if (range == null)
			{
				throw new ArgumentNullException("range", "Value cannot be null.");
			}
			if (cachedSegmentLength < 0)
			{
				throw new ArgumentException("Invalid length.", "cachedSegmentLength");
			}
			this.range = range;
			this.cachedSegmentLength = cachedSegmentLength;
			this.listeners = new Dictionary<IPAddress, PassiveListener>();
			this.disposed = new AtomicFlag();
		}

		private void CheckDisposed()
		{
			if (this.disposed.IsSet)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}
		}

		internal PassiveListener GetListener(IPAddress address)
		{
			lock (this.listeners)
			{
				this.CheckDisposed();
				PassiveListener listener;
				if (!this.listeners.TryGetValue(address, out listener))
				{
					this.listeners.Add(address, listener = new PassiveListener(address, this.range, this.cachedSegmentLength));
				}
				return listener;
			}
		}

		/// <summary>
		/// Disposes every listener but leaves the dictionary filled; later GetListener calls throw
		/// through CheckDisposed.
		/// </summary>
		public void Dispose()
		{
			if (!this.disposed.TrySet())
			{
				return;
			}
			lock (this.listeners)
			{
				foreach (PassiveListener listener in this.listeners.Values)
				{
					listener.Dispose();
				}
			}
		}

		public override string ToString()
		{
			return this.range.ToString();
		}
	}
}
