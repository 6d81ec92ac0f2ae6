using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex.Security.Certificates;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// Base of the servers: settings, certificates and keys, log, authentication of users, and
	/// the modules bound to ports with their listening sockets.
	/// </summary>
	public abstract class Server
	{
		private readonly object syncRoot;
		private readonly List<ServerBinding> bindings;
		private bool running;

		/// <summary>
		/// Creates a server with no bindings, certificates or keys.
		/// </summary>
		protected Server()
		{
			this.syncRoot = new object();
			this.bindings = new List<ServerBinding>();
			this.Certificates = new List<CertificateChain>();
			this.Keys = new List<SshPrivateKey>();
		}

		/// <summary>
		/// Gets the server settings.
		/// </summary>
		public ServerSettings Settings { get; private protected set; }

		/// <summary>
		/// Gets or sets the log writer; null writes no log.
		/// </summary>
		public ILogWriter LogWriter { get; set; }

		/// <summary>
		/// Gets the certificate chains offered to TLS clients.
		/// </summary>
		public IList<CertificateChain> Certificates { get; private set; }

		/// <summary>
		/// Gets the server keys; a key with a certificate also offers its chain to TLS clients.
		/// </summary>
		public IList<SshPrivateKey> Keys { get; private set; }

		/// <summary>
		/// Binds a module to a port; the server listens there once started.
		/// </summary>
		/// <param name="port">Port to listen on (IPv4, all interfaces); 0 lets the system choose one.</param>
		/// <param name="module">The module that serves the connections.</param>
		/// <returns>The binding; its <see cref="ServerBinding.Port"/> tells the port the server listens on.</returns>
		public ServerBinding Bind(int port, ServerModule module)
		{
			if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
			{
				throw new ArgumentOutOfRangeException("port", port, "Port is out of range of valid values.");
			}
			if (module == null)
			{
				throw new ArgumentNullException("module");
			}
			lock (this.syncRoot)
			{
				if (this.running)
				{
					throw new InvalidOperationException("Cannot bind a module while the server is running.");
				}
				ServerBinding binding = new ServerBinding(port, module);
				this.bindings.Add(binding);
				return binding;
			}
		}

		/// <summary>
		/// Starts listening on every bound port (IPv4, all interfaces) and accepting connections.
		/// </summary>
		public void Start()
		{
			lock (this.syncRoot)
			{
				if (this.running)
				{
					throw new InvalidOperationException("Server is already running.");
				}
				if (this.bindings.Count == 0)
				{
					throw new InvalidOperationException("No module is bound.");
				}
				try
				{
					foreach (ServerBinding binding in this.bindings)
					{
						ServerModuleHost host = binding.Module.CreateHost(this);
						host.Add(binding.Module);
						binding.Host = host;
						Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
						binding.Listener = listener;
						listener.Bind(new IPEndPoint(IPAddress.Any, binding.RequestedPort));
						listener.Listen();
						binding.Port = ((IPEndPoint)listener.LocalEndPoint).Port;
					}
				}
				catch
				{
					foreach (ServerBinding binding in this.bindings)
					{
						if (binding.Listener != null)
						{
							binding.Listener.Close();
							binding.Listener = null;
						}
						binding.Host = null;
					}
					throw;
				}
				this.running = true;
				foreach (ServerBinding binding in this.bindings)
				{
					this.Log(LogLevel.Info, "Listening on {0} ({1}).", binding.Listener.LocalEndPoint, binding.Module.Name);
					binding.AcceptLoop = this.AcceptAsync(binding.Listener, binding.Host);
				}
			}
		}

		/// <summary>
		/// Stops listening and closes all sessions.
		/// </summary>
		public void Stop()
		{
			List<ServerBinding> stopped;
			lock (this.syncRoot)
			{
				if (!this.running)
				{
					return;
				}
				this.running = false;
				stopped = new List<ServerBinding>(this.bindings);
				foreach (ServerBinding binding in stopped)
				{
					binding.Listener.Close();
					binding.Listener = null;
				}
			}
			// No socket is handed to a host after its accept loop has ended.
			foreach (ServerBinding binding in stopped)
			{
				binding.AcceptLoop.Wait();
				binding.AcceptLoop = null;
			}
			foreach (ServerBinding binding in stopped)
			{
				binding.Host.CloseAllSessions();
				binding.Host = null;
			}
			this.Log(LogLevel.Info, "Server stopped.");
		}

		private async Task AcceptAsync(Socket listener, ServerModuleHost host)
		{
			while (true)
			{
				Socket socket;
				try
				{
					socket = await listener.AcceptAsync().ConfigureAwait(false);
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				catch (SocketException error)
				{
					lock (this.syncRoot)
					{
						if (!this.running || !this.IsListener(listener))
						{
							return;
						}
					}
					this.Log(LogLevel.Error, "Error while accepting connection: {0}", error.Message);
					// A failure that repeats (e.g. no free file handle) does not spin the loop.
					await Task.Delay(100).ConfigureAwait(false);
					continue;
				}
				try
				{
					host.OnAccepted(socket);
				}
				catch (Exception error)
				{
					this.Log(LogLevel.Error, "Error while accepting connection: {0}", error);
					socket.Close();
				}
			}
		}

		private bool IsListener(Socket listener)
		{
			foreach (ServerBinding binding in this.bindings)
			{
				if (binding.Listener == listener)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns true when messages of the level would be written to the log.
		/// </summary>
		internal bool IsLogEnabled(LogLevel level)
		{
			ILogWriter writer = this.LogWriter;
			return writer != null && level >= writer.Level;
		}

		/// <summary>
		/// Writes a server message to the log.
		/// </summary>
		internal void Log(LogLevel level, string format, params object[] args)
		{
			this.Log(level, this.GetType(), 0, format, args);
		}

		/// <summary>
		/// Writes a message of the object of the given type and id (e.g. a session) to the log.
		/// </summary>
		internal void Log(LogLevel level, Type objectType, int objectId, string format, params object[] args)
		{
			ILogWriter writer = this.LogWriter;
			if (writer == null || level < writer.Level)
			{
				return;
			}
			string message = (args == null || args.Length == 0) ? format : string.Format(CultureInfo.InvariantCulture, format, args);
			writer.Write(level, objectType, objectId, "Server", message);
		}

		/// <summary>
		/// Decides whether a new connection is accepted. This server accepts every connection,
		/// with no context and the default welcome message (null).
		/// </summary>
		internal bool CanAcceptNewSession(EndPoint remoteEndPoint, EndPoint localEndPoint, out object context, out string message)
		{
			context = null;
			message = null;
			return true;
		}

		/// <summary>
		/// Returns true when a chain of <see cref="Certificates"/> has a leaf certificate with the
		/// given thumbprint.
		/// </summary>
		internal bool ContainsCertificate(string thumbprint)
		{
			foreach (CertificateChain chain in this.Certificates)
			{
				Certificate certificate = chain.LeafCertificate;
				if (certificate != null && string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Logs an error that ended or broke a session.
		/// </summary>
		internal void LogError(ServerSession session, Type objectType, Exception error)
		{
			this.Log(LogLevel.Error, objectType, session.Id, "Session error: {0}", error);
		}

		/// <summary>
		/// Called when a session has ended.
		/// </summary>
		internal void OnSessionEnded(ServerSession session)
		{
			this.Log(LogLevel.Verbose, "Session {0} ended.", session.Id);
		}

		/// <summary>
		/// Tells which authentication methods a user name may use. Every name is offered password
		/// authentication and no user is resolved by name alone, so that the answer does not tell
		/// which names exist.
		/// </summary>
		internal AuthenticationMethods GetAuthenticationMethods(ServerSession session, string userName, out ServerUser user, out SshAuthenticationMethod method, out string message)
		{
			user = null;
			method = SshAuthenticationMethod.None;
			message = null;
			return AuthenticationMethods.Password;
		}

		/// <summary>
		/// Checks a user's password.
		/// </summary>
		/// <returns>The user, or null when the user is unknown or the password is wrong.</returns>
		internal ServerUser CheckPassword(ServerSession session, string userName, string password, object key, IntPtr token, ref bool partial, out string message)
		{
			partial = false;
			message = null;
			FileServerUser user = this.FindUser(userName);
			if (user == null || password == null || !string.Equals(user.Password, password, StringComparison.Ordinal))
			{
				return null;
			}
			return user;
		}

		/// <summary>
		/// Changes a user's password when the old one is right.
		/// </summary>
		internal bool ChangePassword(ServerSession session, string userName, string oldPassword, string newPassword, out string message)
		{
			message = null;
			FileServerUser user = this.FindUser(userName);
			if (user == null || newPassword == null || !string.Equals(user.Password, oldPassword, StringComparison.Ordinal))
			{
				return false;
			}
			user.Password = newPassword;
			this.Log(LogLevel.Info, this.GetType(), session.Id, "Password changed for '{0}'.", userName);
			return true;
		}

		private FileServerUser FindUser(string userName)
		{
			FileServer fileServer = this as FileServer;
			if (fileServer == null || userName == null)
			{
				return null;
			}
			foreach (FileServerUser user in fileServer.Users)
			{
				if (string.Equals(user.Name, userName, StringComparison.Ordinal))
				{
					return user;
				}
			}
			return null;
		}
	}
}
