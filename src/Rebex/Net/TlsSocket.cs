using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Security.Certificates;
using wstin;

namespace Rebex.Net
{
	/// <summary>
	/// A connected socket that carries plain data until <see cref="NegotiateAsync"/> makes it the
	/// server side of a TLS connection, over .NET's <see cref="SslStream"/>.
	/// </summary>
	public class TlsSocket : ITransport
	{
		private readonly Socket socket;
		private readonly bool ownsSocket;
		private TlsParameters parameters;
		private ILogWriter logWriter;
		private int receiveTimeout;
		private int sendTimeout;
		private int timeout;
		private SslStream stream;
		private TlsCipher cipher;
		private TlsSession session;
		private CertificateChain clientCertificate;

		/// <summary>
		/// Wraps a connected socket; with <paramref name="ownsSocket"/>, disposing this closes it.
		/// </summary>
		public TlsSocket(Socket socket, bool ownsSocket)
		{
			if (socket == null)
			{
				throw new ArgumentNullException("socket");
			}
			this.socket = socket;
			this.ownsSocket = ownsSocket;
			this.parameters = new TlsParameters();
		}

		/// <summary>
		/// Gets or sets the TLS parameters used by <see cref="NegotiateAsync"/>.
		/// </summary>
		public TlsParameters Parameters
		{
			get { return this.parameters; }
			set { this.parameters = value; }
		}

		/// <summary>
		/// Gets or sets the log writer.
		/// </summary>
		public ILogWriter LogWriter
		{
			get { return this.logWriter; }
			set { this.logWriter = value; }
		}

		// ReceiveTimeout, SendTimeout and Timeout (milliseconds) are accepted and ignored: SslStream
		// has no per-operation timeouts; callers limit operations through cancellation instead.

		/// <summary>
		/// Gets or sets the receive timeout in milliseconds (ignored).
		/// </summary>
		internal int ReceiveTimeout
		{
			get { return this.receiveTimeout; }
			set { this.receiveTimeout = value; }
		}

		/// <summary>
		/// Gets or sets the send timeout in milliseconds (ignored).
		/// </summary>
		internal int SendTimeout
		{
			get { return this.sendTimeout; }
			set { this.sendTimeout = value; }
		}

		/// <summary>
		/// Gets or sets the negotiation timeout in milliseconds (ignored).
		/// </summary>
		public int Timeout
		{
			get { return this.timeout; }
			set { this.timeout = value; }
		}

		/// <summary>
		/// Gets the negotiated cipher, or null before the handshake.
		/// </summary>
		public TlsCipher Cipher
		{
			get { return this.cipher; }
		}

		/// <summary>
		/// Gets the TLS session, or null before the handshake.
		/// </summary>
		public TlsSession Session
		{
			get { return this.session; }
		}

		/// <summary>
		/// Gets the client's certificate, or null (none is requested).
		/// </summary>
		public CertificateChain ClientCertificate
		{
			get { return this.clientCertificate; }
		}

		/// <summary>
		/// Gets the ID of the TLS 1.3 session ticket this connection issued: 0, unknown, since
		/// SslStream does not tell it.
		/// </summary>
		internal int IssuedTicketId
		{
			get { return 0; }
		}

		/// <summary>
		/// Performs the server side of the TLS handshake on the socket.
		/// </summary>
		/// <exception cref="TlsException">The handshake failed.</exception>
		public async Task NegotiateAsync()
		{
			if (this.stream != null)
			{
				throw new InvalidOperationException(TlsMessages.SocketAlreadySecured);
			}
			CertificateChain[] chains = this.parameters.Certificates;
			if (chains == null || chains.Length == 0)
			{
				throw new InvalidOperationException(TlsMessages.ServerCertificateNotSpecified);
			}

			SslStream ssl = new SslStream(new NetworkStream(this.socket, false), false);
			this.stream = ssl;
			try
			{
				await ssl.AuthenticateAsServerAsync(SelectOptions, chains, CancellationToken.None).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log(LogLevel.Info, "TLS negotiation failed: " + ex.Message);
				throw Wrap(ex, TlsMessages.NegotiationFailure);
			}

			this.cipher = new TlsCipher(ToProtocol(ssl.SslProtocol), ssl.NegotiatedCipherSuite);
			this.session = new TlsSession();
			X509Certificate remote = ssl.RemoteCertificate;
			if (remote != null)
			{
				this.clientCertificate = new CertificateChain(remote as X509Certificate2 ?? new X509Certificate2(remote), null);
			}
			Log(LogLevel.Debug, "TLS negotiated: " + this.cipher + ".");
		}

		/// <summary>
		/// Picks the certificate chain by the server name the client asked for (SNI), or the first
		/// chain, and the protocol versions from <see cref="TlsParameters.Version"/>.
		/// </summary>
		private ValueTask<SslServerAuthenticationOptions> SelectOptions(SslStream ssl, SslClientHelloInfo hello, object state, CancellationToken token)
		{
			CertificateChain[] chains = (CertificateChain[])state;
			CertificateChain chain = chains[0];
			if (!string.IsNullOrEmpty(hello.ServerName))
			{
				foreach (CertificateChain candidate in chains)
				{
					if (candidate.LeafCertificate.Inner.MatchesHostname(hello.ServerName))
					{
						chain = candidate;
						break;
					}
				}
			}

			SslProtocols protocols = SslProtocols.None;
			if ((this.parameters.Version & TlsVersion.TLS12) != 0)
			{
				protocols |= SslProtocols.Tls12;
			}
			if ((this.parameters.Version & TlsVersion.TLS13) != 0)
			{
				protocols |= SslProtocols.Tls13;
			}

			SslServerAuthenticationOptions options = new SslServerAuthenticationOptions();
			options.ServerCertificateContext = chain.GetContext();
			options.EnabledSslProtocols = protocols;
			options.ClientCertificateRequired = false;
			options.AllowRenegotiation = (this.parameters.Options & TlsOptions.AllowClientRenegotiation) != 0;
			return new ValueTask<SslServerAuthenticationOptions>(options);
		}

		/// <summary>
		/// Receives data; returns 0 when the other side has closed the connection.
		/// </summary>
		public async Task<int> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
		{
			SslStream ssl = this.stream;
			if (ssl == null)
			{
				return await this.socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken).ConfigureAwait(false);
			}
			try
			{
				return await ssl.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is IOException || ex is AuthenticationException)
			{
				throw Wrap(ex, TlsMessages.SecureCommunicationException);
			}
		}

		/// <summary>
		/// Sends all the data; returns the number of bytes sent.
		/// </summary>
		public async Task<int> SendAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
		{
			SslStream ssl = this.stream;
			if (ssl == null)
			{
				return await this.socket.SendAsync(buffer, SocketFlags.None, cancellationToken).ConfigureAwait(false);
			}
			try
			{
				await ssl.WriteAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
				return buffer.Count;
			}
			catch (Exception ex) when (ex is IOException || ex is AuthenticationException)
			{
				throw Wrap(ex, TlsMessages.SecureCommunicationException);
			}
		}

		/// <summary>
		/// Would send the server's new TLS 1.3 session ticket; SslStream sends its tickets itself,
		/// so this completes at once.
		/// </summary>
		internal Task SendNewSessionTicketAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Sends TLS close_notify (when secured), then shuts down sending on the socket; receiving
		/// stays open so the other side's close can be awaited.
		/// </summary>
		public async Task ShutdownAsync()
		{
			SslStream ssl = this.stream;
			if (ssl != null)
			{
				try
				{
					await ssl.ShutdownAsync().ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is IOException || ex is AuthenticationException)
				{
					throw Wrap(ex, TlsMessages.SecureCommunicationException);
				}
			}
			this.socket.Shutdown(SocketShutdown.Send);
		}

		/// <summary>
		/// Releases the TLS stream and, if owned, closes the socket.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			SslStream ssl = this.stream;
			if (ssl != null)
			{
				await ssl.DisposeAsync().ConfigureAwait(false);
			}
			if (this.ownsSocket)
			{
				this.socket.Dispose();
			}
		}

		/// <summary>
		/// Turns an SslStream failure into a <see cref="TlsException"/> with the matching status.
		/// </summary>
		private static TlsException Wrap(Exception error, string message)
		{
			if (error is TlsException tlsError)
			{
				return tlsError;
			}
			NetworkSessionExceptionStatus status = NetworkSessionExceptionStatus.ProtocolError;
			for (Exception inner = error; inner != null; inner = inner.InnerException)
			{
				SocketException socketError = inner as SocketException;
				if (inner is TimeoutException || (socketError != null && socketError.SocketErrorCode == SocketError.TimedOut))
				{
					status = NetworkSessionExceptionStatus.Timeout;
					break;
				}
				if (socketError != null)
				{
					status = NetworkSessionExceptionStatus.ConnectionClosed;
				}
			}
			if (status == NetworkSessionExceptionStatus.ProtocolError && error is IOException && error.InnerException == null)
			{
				// SslStream reports a connection closed mid-record or mid-handshake as a bare
				// IOException.
				status = NetworkSessionExceptionStatus.ConnectionClosed;
			}
			return new TlsException(message + " " + error.Message, status, error);
		}

		private static TlsProtocol ToProtocol(SslProtocols protocol)
		{
			switch (protocol)
			{
				case SslProtocols.Tls:
					return TlsProtocol.TLS10;
				case SslProtocols.Tls11:
					return TlsProtocol.TLS11;
				case SslProtocols.Tls12:
					return TlsProtocol.TLS12;
				case SslProtocols.Tls13:
					return TlsProtocol.TLS13;
				default:
					return TlsProtocol.None;
			}
		}

		private void Log(LogLevel level, string message)
		{
			ILogWriter writer = this.logWriter;
			if (writer != null && level >= writer.Level)
			{
				writer.Write(level, typeof(TlsSocket), this.GetHashCode(), "TLS", message);
			}
		}
	}
}
