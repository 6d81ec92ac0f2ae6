/*
 * Opens an HTTP connection over a socket, optionally upgrades it to TLS, and hands the base class
 * a buffered transport built from it. bxchy calls ConnectSocketAsync, which connects either
 * through a direct connector or through the factory's socket, then negotiates TLS when mopet is
 * set and records cipher and currentSocket. bxchy then picks an adapter that turns the socket into
 * an ITransport. The other overrides read that state: gpewl sets the silent-close option on the
 * TLS socket, qnzau attaches channel binding to SSPI authentication, and ufnzr and pfgwe sort TLS
 * and proxy exceptions into status values.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Security.Authentication;
namespace wstin
{
	internal class SocketHttpConnection : wsgri
	{
		private readonly ISocketFactory socketFactory;

		private ISocket currentSocket;

		private TlsCipher cipher;

		private TlsParameters tlsParameters;

		private bool bindChannel;

		private llwfs authenticationSettings;

		private int? sendBufferSize;

		private int? receiveBufferSize;

		public const string HttpProtocolName = "http/1.1";

		public TlsParameters TlsParameters
		{
			get
			{
				return tlsParameters;
			}
			set
			{
				tlsParameters = value;
			}
		}

		public bool UseChannelBinding
		{
			get
			{
				return bindChannel;
			}
			set
			{
				bindChannel = value;
			}
		}

		public TlsSocket SecureSocket => currentSocket as TlsSocket;

		public TlsCipher Cipher => cipher;

		public llwfs AuthenticationSettings
		{
			get
			{
				return authenticationSettings;
			}
			set
			{
				authenticationSettings = value;
			}
		}

		public int? SendBufferSize
		{
			get
			{
				return sendBufferSize;
			}
			set
			{
				sendBufferSize = value;
			}
		}

		public int? ReceiveBufferSize
		{
			get
			{
				return receiveBufferSize;
			}
			set
			{
				receiveBufferSize = value;
			}
		}

		private static Uri CreateUri(string host, int port, bool secure)
		{
			if (string.IsNullOrEmpty(host))
			{
				throw new ArgumentException("Hostname cannot be empty.", "host");
			}
			if (port <= 0 || port > IPEndPoint.MaxPort)
			{
				throw ErrorHelper.CreateArgumentOutOfRange("port", port, "Port is out of range of valid values.");
			}
			try
			{
				return new Uri(StringUtil.Format("http{0}://{1}:{2}/", secure ? "s" : "", host, port));
			}
			catch (UriFormatException)
			{
				throw new ArgumentException("Hostname is invalid.", "host");
			}
		}

		public SocketHttpConnection(string host, int port, bool secure, ISocketFactory factory)
			: this(CreateUri(host, port, secure), factory)
		{
		}

		public SocketHttpConnection(Uri uri, ISocketFactory factory = null)
			: base(uri)
		{
			socketFactory = CreateSocketFactory(factory);
		}

		/// <summary>
		/// A null factory becomes a new Proxy. ConnectSocketAsync then takes its direct-connect
		/// path while that Proxy's ProxyType stays None.
		/// </summary>
		protected virtual ISocketFactory CreateSocketFactory(ISocketFactory factory)
		{
			return factory ?? new Proxy();
		}

		protected virtual async Task<ISocket> CreateTlsSocketAsync(ISocket socket)
		{
			// Timeout, log writer and parameters are all set before NegotiateAsync so that the
			// handshake runs with them.
			TlsSocket tlsSocket = TlsSocket.gvsjb(socket, true);
			tlsSocket.Timeout = jbncg;
			tlsSocket.LogWriter = znjkr;
			tlsSocket.Parameters = TlsParameters;
			await tlsSocket.NegotiateAsync().ConfigureAwait(false);
			return tlsSocket;
		}

		private async Task<ISocket> ConnectSocketAsync()
		{
			ISocket socket;
			Proxy proxy = socketFactory as Proxy;
			// The exact-type test sends any subclass of Proxy through its own CreateSocket, even
			// when its ProxyType is None.
			if (proxy != null && proxy.ProxyType == ProxyType.None && proxy.GetType() == typeof(Proxy))
			{
				DnsEndPoint endPoint = new DnsEndPoint(ehbiq, xpdim);
				ijton connector = (ijton)ydigq.yklhw(proxy, jbncg, endPoint);
				// GetValueOrDefault turns null into 0, so a null, zero or negative size leaves the
				// connector's own setting untouched.
				if (SendBufferSize.GetValueOrDefault() > 0)
				{
					connector.dblgk = SendBufferSize;
				}
				if (ReceiveBufferSize.GetValueOrDefault() > 0)
				{
					connector.owwih = ReceiveBufferSize;
				}
				// This path awaits the connect, while the factory path below calls the blocking
				// Connect.
				await connector.nzurc(endPoint).ConfigureAwait(false);
				socket = connector.nhdqr();
				socket.Timeout = jbncg;
			}
			else
			{
				socket = socketFactory.CreateSocket();
				socket.Timeout = jbncg;
				ProxySocket proxySocket = socket as ProxySocket;
				// Buffer sizes reach only a ProxySocket. Other socket types from a custom factory
				// keep their own sizes.
				if (proxySocket != null)
				{
					if (SendBufferSize.GetValueOrDefault() > 0)
					{
						proxySocket.SendBufferSize = SendBufferSize.Value;
					}
					if (ReceiveBufferSize.GetValueOrDefault() > 0)
					{
						proxySocket.ReceiveBufferSize = ReceiveBufferSize.Value;
					}
				}
				socket.Connect(ehbiq, xpdim);
			}
			// Here cipher is set on every path: the negotiated cipher, a fallback value when
			// CreateTlsSocketAsync returns a socket that is not a TlsSocket, or null for a plain
			// connection.
			if (mopet)
			{
				if (LogUtil.IsEnabled(znjkr, LogLevel.Debug))
				{
					fmdfs(LogLevel.Debug, "HTTP", "Creating TlsSocket.");
				}
				// CreateTlsSocketAsync is virtual and may return a socket that is not a TlsSocket.
				// The check below covers that case.
				socket = await CreateTlsSocketAsync(socket).ConfigureAwait(false);
				TlsSocket tlsSocket = socket as TlsSocket;
				if (tlsSocket != null)
				{
					cipher = tlsSocket.Cipher;
				}
				else
				{
					cipher = TlsCipher.qcxmq;
				}
			}
			else
			{
				cipher = null;
			}
			// currentSocket is assigned only after a successful connect and handshake. This lets
			// SecureSocket expose a TlsSocket only once negotiation has completed.
			currentSocket = socket;
			return socket;
		}

		protected override async Task<Tuple<ITransport, dsgqr>> bxchy()
		{
			ISocket socket = await ConnectSocketAsync().ConfigureAwait(false);
			// A socket that already implements ITransport is used as is. Otherwise a .NET Socket
			// is pulled from an izwcw wrapper or from an exact ProxySocket, and yennt wraps any
			// socket that yields none.
			ITransport channel = socket as ITransport;
			if (channel == null)
			{
				Socket netSocket = null;
				izwcw socketWrapper = socket as izwcw;
				if (socketWrapper != null)
				{
					netSocket = socketWrapper.rzlqk();
				}
				else if (socket.GetType() == typeof(ProxySocket))
				{
					netSocket = ((ProxySocket)socket).yjlrj();
				}
				if (netSocket != null)
				{
					fmdfs(LogLevel.Debug, "HTTP", "Creating NetSocketToChannelAdapter.");
					channel = new PlainTransport(netSocket);
				}
				else
				{
					fmdfs(LogLevel.Debug, "HTTP", "Creating RebexISocketToChannelAdapter.");
					channel = new yennt(socket);
				}
			}
			bjcir bufferedChannel = new bjcir(channel);
			// The one buffered channel fills both tuple slots, so both roles share the same buffer
			// and position.
			return new Tuple<ITransport, dsgqr>(bufferedChannel, bufferedChannel);
		}

		public override void gpewl(bool allowSilentClose)
		{
			// With no current connection there is no socket to adjust, so the call does nothing.
			mbjia connection = ynkuk;
			if (connection == null)
			{
				return;
			}
			TlsSocket tlsSocket = connection.fuank as TlsSocket;
			if (tlsSocket == null)
			{
				// A TLS socket hidden inside a bkysl wrapper is found through nrtom, so wrapped
				// connections get the option too.
				bkysl socketWrapper = connection.fuank as bkysl;
				if (socketWrapper != null)
				{
					tlsSocket = socketWrapper.nrtom<TlsSocket>();
				}
			}
			if (tlsSocket != null)
			{
				// When gmwiq holds a value, it overrides the caller's argument. The argument
				// counts only while gmwiq is null.
				allowSilentClose = gmwiq.GetValueOrDefault(allowSilentClose);
				if (allowSilentClose)
				{
					tlsSocket.Parameters.Options |= TlsOptions.AllowSilentClose;
				}
				else
				{
					tlsSocket.Parameters.Options &= ~TlsOptions.AllowSilentClose;
				}
			}
		}

		private static bool IsCertificateError(TlsException exception)
		{
			kyhpo alert = exception.ffope;
			if (alert == null)
			{
				return false;
			}
			oeaxu description = (oeaxu)alert.qzuyx;
			// Casting to byte, subtracting 42 and comparing as uint accepts only 42 through 46.
			// For 44, 2 <= 4 is true. For 41, the result wraps to a large uint and fails.
			if ((uint)((byte)description - 42) <= 4u || description == oeaxu.kguus)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// TLS exceptions matched by IsCertificateError give false and all other TLS exceptions
		/// give true. Every non-TLS error is left to the base class.
		/// </summary>
		public override bool ufnzr(Exception error)
		{
			if (error is TlsException tlsError)
			{
				return !IsCertificateError(tlsError);
			}
			return base.ufnzr(error);
		}

		protected override void qnzau(SspiAuthentication authentication)
		{
			// Channel binding needs the UseChannelBinding flag set, authentication settings
			// present, a TLS connection and xsyjy.tirqv. If any one is missing, authentication goes
			// ahead unbound.
			if (!UseChannelBinding || AuthenticationSettings == null)
			{
				return;
			}
			TlsSocket tlsSocket = SecureSocket;
			if (tlsSocket == null || !xsyjy.tirqv)
			{
				return;
			}
			ChannelBinding channelBinding = tlsSocket.GetChannelBinding(ChannelBindingType.TlsServerEndPoint);
			// An empty binding is not assigned, so authentication goes ahead unbound just as in
			// the early returns.
			if (!channelBinding.IsEmpty)
			{
				authentication.SecureChannelBinding = channelBinding;
				fmdfs(LogLevel.Debug, "Info", "Binding secure chanel.");
			}
		}

		private static nuknb GetErrorStatus(ProxySocketExceptionStatus status)
		{
			// Timeout and SendRetryTimeout share one status, and any status not listed maps to
			// vumxz.
			switch (status)
			{
			case ProxySocketExceptionStatus.ConnectFailure:
				return nuknb.qlloi;
			case ProxySocketExceptionStatus.ConnectionClosed:
				return nuknb.weegh;
			case ProxySocketExceptionStatus.NameResolutionFailure:
				return nuknb.kfbbi;
			case ProxySocketExceptionStatus.ProxyNameResolutionFailure:
				return nuknb.qhqkp;
			case ProxySocketExceptionStatus.ReceiveFailure:
				return nuknb.wgqmz;
			case ProxySocketExceptionStatus.ServerProtocolViolation:
				return nuknb.vbspu;
			case ProxySocketExceptionStatus.Timeout:
			case ProxySocketExceptionStatus.SendRetryTimeout:
				return nuknb.fbxio;
			default:
				return nuknb.vumxz;
			}
		}

		protected override HttpException pfgwe(string message, nuknb status, Exception error)
		{
			// For proxy and TLS errors, the passed message and status are replaced by the
			// exception's own Message and a status worked out here. Only other errors keep the
			// caller's values through the base method.
			if (!(error is ProxySocketException proxyError))
			{
				if (error is TlsException tlsError)
				{
					// TLS failures split in two: alerts in the range IsCertificateError accepts
					// become znnnf, and everything else, including exceptions with no alert,
					// becomes lyvdu.
					status = (IsCertificateError(tlsError) ? nuknb.znnnf : nuknb.lyvdu);
					return new HttpException(error.Message, status, error);
				}
				return base.pfgwe(message, status, error);
			}
			status = GetErrorStatus(proxyError.Status);
			return new HttpException(error.Message, status, error);
		}

		public ITransport hemvx()
		{
			ArraySegment<byte> buffer;
			// hlnld returns a transport and, through its out parameter, a buffer. frept receives
			// both so that data already buffered on the old transport comes with the new one.
			return new frept(zdmaq().hlnld(out buffer), buffer);
		}
	}
}
