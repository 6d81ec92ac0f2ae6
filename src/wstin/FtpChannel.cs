using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;
using Rebex.Security.Certificates;

namespace wstin
{
    /// <summary>
    /// Wraps one accepted command or data connection, optionally upgrading it to TLS, and reports
    /// every completed operation to the owner until the shared state says otherwise.
    /// </summary>
    internal class FtpChannel
    {
        /// <summary>
        /// Shared by every instance during shutdown; the bytes read into it are thrown away, so
        /// concurrent writes by several channels do no harm.
        /// </summary>
        private static readonly ArraySegment<byte> discardBuffer = new ArraySegment<byte>(new byte[1024]);
        /// <summary>
        /// Static and advanced only through Interlocked, so concurrently created data channels each
        /// draw their own number.
        /// </summary>
        private static long lastIdentifier;
        private readonly ITransport transport;
        private readonly TlsSocket tlsSocket;
        private readonly bool isDataChannel;
        private readonly IPEndPoint localEndPoint;
        private readonly IPEndPoint remoteEndPoint;
        private readonly FileServerSettings settings;
        private readonly IChannelOwner owner;

        private readonly AtomicFlag state;
        private IObjectLogWriter logWriter;
        private long bytesSent;
        private long bytesReceived;
        private bool negotiating;
        private bool secured;
        private TlsCipher cipher;
        private TlsSession session;
        private CertificateChain clientCertificate;
        private CancellationToken cancellation;

        /// <summary>
        /// Gets local endpoint of the connected client.
        /// </summary>
        public IPEndPoint LocalEndPoint
        {
            get { return localEndPoint; }
        }

        /// <summary>
        /// Gets remote endpoint of the connected client.
        /// </summary>
        public IPEndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }

        /// <summary>
        /// Gets or sets cancellation token linked to this instance's lifecycle.
        /// </summary>
        public CancellationToken Cancellation
        {
            get { return cancellation; }
            set { cancellation = value; }
        }

        /// <summary>
        /// Gets or sets log writer.
        /// </summary>
        public IObjectLogWriter Logger
        {
            get { return logWriter; }
            private set { logWriter = value; }
        }

        /// <summary>
        /// Gets count of total bytes sent to the other side.
        /// </summary>
        public long BytesSent
        {
            get { return bytesSent; }
            private set { bytesSent = value; }
        }

        /// <summary>
        /// Gets count of total bytes received from the other side.
        /// </summary>
        public long BytesReceived
        {
            get { return bytesReceived; }
            private set { bytesReceived = value; }
        }

        /// <summary>
        /// Gets whether this session has been upgraded to TLS but the negotiation did not complete yet.
        /// </summary>
        public bool IsNegotiating
        {
            get { return negotiating; }
            private set { negotiating = value; }
        }

        /// <summary>
        /// Gets whether this session has been upgraded to TLS.
        /// </summary>
        public bool IsSecure
        {
            get { return secured; }
            private set { secured = value; }
        }

        /// <summary>
        /// Gets whether TLS cipher is available.
        /// </summary>
        public bool HasCipher
        {
            get { return Cipher != null; }
        }

        /// <summary>
        /// Gets TLS cipher used by this session.
        /// </summary>
        public TlsCipher Cipher
        {
            get { return cipher; }
            private set { cipher = value; }
        }

        /// <summary>
        /// Gets TLS session used by this connection.
        /// </summary>
        public TlsSession Session
        {
            get { return session; }
            private set { session = value; }
        }

        /// <summary>
        /// Gets the ID of the TLS 1.3 session ticket this connection issued.
        /// </summary>
        public int SessionTicketId
        {
            get { return tlsSocket.IssuedTicketId; }
        }

        /// <summary>
        /// Gets client certificate. Only available after negotiating TLS session.
        /// </summary>
        public CertificateChain ClientCertificate
        {
            get { return clientCertificate; }
            private set { clientCertificate = value; }
        }

        /// <summary>
        /// Initializes new instance of the <see cref="FtpChannel" /> class.
        /// </summary>
        /// <param name="socket">The socket accepted as a new connection.</param>
        /// <param name="useTls">Specifies whether to initialize a TLS connection.</param>
        /// <param name="dataChannel">Specifies whether to use this as a data or a command channel.</param>
        /// <param name="serverSettings">The file server settings.</param>
        /// <param name="tlsParameters">The optional TLS parameters.</param>
        /// <param name="channelOwner">The owner notified about channel activity.</param>
        /// <param name="log">The log writer to use for this connection.</param>
        /// <param name="token">The connection lifecycle cancellation token.</param>
        public FtpChannel(Socket socket, bool useTls, bool dataChannel, FileServerSettings serverSettings, TlsParameters tlsParameters, IChannelOwner channelOwner, IObjectLogWriter log, CancellationToken token)
        {
            localEndPoint = (IPEndPoint)socket.LocalEndPoint;
            remoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
            isDataChannel = dataChannel;
            owner = channelOwner;
            settings = serverSettings;
            state = new AtomicFlag();
            Cancellation = token;

            // Only data channels get a tag, so their log lines can be told apart from the command
            // channel's; the command channel logs through the writer it was given.
            string identifier = dataChannel ? string.Format("Data({0})", NextIdentifier()) : null;
            Logger = dataChannel ? FtpExtensions.WithArea(log, identifier, 0) : log;

            // Zero timeouts on the raw socket mean "no limit"; time limits are applied per
            // operation through the cancellation token and the shutdown timeout instead.
            socket.ReceiveTimeout = 0;
            socket.SendTimeout = 0;

            if (useTls)
            {
                // The socket is wrapped here, before any I/O, but the handshake waits for
                // SecureAsync, so the channel can carry plain traffic first.
                tlsSocket = new TlsSocket(socket, true);
                if (tlsParameters != null)
                    tlsSocket.Parameters = tlsParameters.Clone();
                else if (tlsSocket.Parameters == null)
                    tlsSocket.Parameters = new TlsParameters();
                // This flag is the inverse of dataChannel, so the command and data channels of one
                // session are configured differently.
                tlsSocket.Parameters.IsControlChannel = !dataChannel;
                tlsSocket.LogWriter = FtpExtensions.WithArea(log, dataChannel ? identifier : "TLS", 10);
                tlsSocket.ReceiveTimeout = 0;
                tlsSocket.SendTimeout = 0;
                tlsSocket.Timeout = 0;

                transport = tlsSocket;
            }
            else
            {
                transport = new PlainTransport(socket);
            }

        }

        /// <summary>
        /// Generates new unique identifier.
        /// </summary>
        /// <returns>Unique number.</returns>
        private long NextIdentifier()
        {
            // Numbers wrap modulo 10000 to keep log tags short; zero is skipped. For example, a
            // counter of 19999 gives 9999, then 20000 gives 0, so it is drawn again as 20001,
            // which gives 1.
            long result = Interlocked.Increment(ref lastIdentifier) % 10000;
            if (result == 0)
                result = Interlocked.Increment(ref lastIdentifier) % 10000;
            return result;
        }

        /// <summary>
        /// Enables client certificate and upgrades the accepted connection to TLS.
        /// </summary>
        /// <param name="certificates">The certificates to select client certificate from.</param>
        /// <returns>An awaitable operation.</returns>
        /// <exception cref="FtpSessionException">Channel is not configured for TLS. -or- Channel was already secured. -or- No certificate was specified.</exception>
        public async Task SecureAsync(CertificateChain[] certificates)
        {
            if (tlsSocket == null)
                throw new FtpSessionException("Channel was not configured for TLS.", isDataChannel);

            if (IsSecure)
                throw new FtpSessionException("Channel is already secured with TLS.", isDataChannel);

            // A null array throws NullReferenceException here, not FtpSessionException.
            if (certificates.Length == 0)
                throw new FtpSessionException("No certificate specified.", isDataChannel);

            tlsSocket.Parameters.Certificates = certificates;
            // Set before the handshake starts; if negotiation throws or is cancelled, it stays
            // true and IsSecure stays false.
            IsNegotiating = true;

            // The handshake is raced against Cancellation so that cancelling the connection also
            // abandons a negotiation that hangs.
            await BoundedWait.WithCancellation(tlsSocket.NegotiateAsync(), Cancellation).ConfigureAwait(false);

            IsNegotiating = false;
            IsSecure = true;
            // Cipher, session and client certificate are copied only after a successful handshake,
            // so they stay null while IsSecure is false.
            Cipher = tlsSocket.Cipher;
            Session = tlsSocket.Session;
            ClientCertificate = tlsSocket.ClientCertificate;
            PrepareNextOperation();
        }

        /// <summary>
        /// Sends a new session ticket to the client on a TLS 1.3 connection; older protocols get
        /// none.
        /// </summary>
        /// <exception cref="FtpSessionException">Called on data channel. -or- Channel is not configured for TLS. -or- Channel is not secured yet.</exception>
        public async Task SendSessionTicketAsync()
        {
            if (isDataChannel) {
                throw new FtpSessionException("Method call not intended for data channel.", true);
            }

            if (tlsSocket == null) {
                throw new FtpSessionException("Channel was not configured for TLS.", isDataChannel);
            }
            if (!IsSecure) {
                throw new FtpSessionException("Channel is not secured with TLS yet.", isDataChannel);
            }

            // Only TLS 1.3 channels do anything here; on older protocols the call passes every
            // check and then returns without I/O or owner notification.
            if (Cipher.Protocol == TlsProtocol.TLS13)
            {
                await BoundedWait.WithCancellation(tlsSocket.SendNewSessionTicketAsync(), Cancellation).ConfigureAwait(false);

                PrepareNextOperation();
            }
        }

        /// <summary>
        /// Receives data from client async.
        /// </summary>
        /// <param name="buffer">Data buffer.</param>
        /// <returns>
        /// An awaitable task with result of the operation. If the connection is closed by the remote end, it returns zero
        /// when awaited.
        /// </returns>
        public async Task<int> ReceiveAsync(ArraySegment<byte> buffer)
        {
            int received = await TransportUtil.ReceiveAsync(transport, buffer, Cancellation).ConfigureAwait(false);

            // Payloads are logged only before TLS is in place, and only at Verbose level, so
            // decrypted secure traffic never reaches the log.
            if (!IsSecure && received > 0 && LogUtil.IsEnabled(Logger, LogLevel.Verbose))
                FtpExtensions.LogVerboseData(Logger, "Received data:", buffer.Slice(0, received));

            // A zero result (remote end closed) still counts as an operation and notifies the
            // owner.
            BytesReceived = BytesReceived + received;
            PrepareNextOperation();
            return received;
        }

        /// <summary>
        /// Sends data to client async.
        /// </summary>
        /// <param name="buffer">Data buffer.</param>
        /// <returns>
        /// An awaitable task with result of the operation. The task has no result - it only tracks the send.
        /// There is no guarantee that all data was sent - please use the <see cref="BytesSent"/> statistics to verify correct
        /// send.
        /// </returns>
        public async Task SendAsync(ArraySegment<byte> buffer)
        {
            // A single send may accept only part of the segment, so the loop advances past the
            // accepted bytes and tries again.
            while (buffer.Count > 0)
            {
                int sent = await TransportUtil.SendAsync(transport, buffer, Cancellation).ConfigureAwait(false);
                // A send that accepts nothing ends the loop quietly; callers compare BytesSent with
                // the length they meant to send to spot a short write.
                if (sent == 0)
                    break;

                if (!IsSecure && sent > 0 && LogUtil.IsEnabled(Logger, LogLevel.Verbose))
                    FtpExtensions.LogVerboseData(Logger, "Sent data:", buffer.Slice(0, sent));

                BytesSent = BytesSent + sent;
                buffer = buffer.Slice(sent);
                PrepareNextOperation();
            }
        }

        /// <summary>
        /// Cleans for next command.
        /// </summary>
        private void PrepareNextOperation()
        {
            // Once the shared state has set this flag, owner notifications stop, so a closing
            // channel does not report activity.
            if (state.IsSet)
                return;

            owner.OnActivity(isDataChannel ? ChannelKind.Data : ChannelKind.Control);
        }

        /// <summary>
        /// Returns whether the error is to be treated as a timeout.
        /// </summary>
        /// <param name="error">Error to check.</param>
        /// <returns><see langword="true"/> if the error is a timeout.</returns>
        private bool IsTimeout(Exception error)
        {
            // A cancellation counts as a timeout only when the owner's flag for this channel type
            // is set; other errors are judged by IsTimeout alone.
            return ((isDataChannel ? owner.IsDataTimedOut : owner.IsIdleTimedOut) && FtpExtensions.IsCancellation(error)) || FtpExtensions.IsTimeout(error);
        }

        /// <summary>
        /// Shuts down the client connection.
        /// </summary>
        /// <param name="waitForConfirmation">
        /// If <see langword="true" />, wait for confirmation with timeout.
        /// If <see langword="false" />, exit as soon as possible.
        /// </param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The result of the shutdown.</returns>
        public async Task<TransferResult> ShutdownAsync(bool waitForConfirmation = true, CancellationToken? cancellationToken = null)
        {
            FtpExtensions.LogDebug(Logger, "Shutting down {0} connection.", isDataChannel ? "data" : "control");

            // An explicit token overrides the lifecycle token, so shutdown can still run under a
            // fresh token after Cancellation has been cancelled.
            CancellationToken token = cancellationToken ?? Cancellation;
            TimeSpan timeout = isDataChannel ? settings.dataShutdownTimeout : settings.controlShutdownTimeout;
            bool confirm = isDataChannel ? settings.FtpWaitForDataShutdownConfirmation : settings.FtpWaitForControlShutdownConfirmation;
            TimeSpan remaining = timeout;

            try
            {
                await BoundedWait.WithTimeout(transport.ShutdownAsync(), remaining, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (IsTimeout(ex))
                    FtpExtensions.LogDebug(Logger, "Unable to shutdown connection. Timed out.");
                else if (FtpExtensions.IsCancellation(ex))
                    FtpExtensions.LogDebug(Logger, "Unable to shutdown connection. Canceled.");
                else
                    FtpExtensions.LogException(Logger, LogLevel.Info, "Unable to shutdown connection. Failed: {0}", ex, true);
                // If our side of the shutdown fails, the remote end is never waited for.
                return TransferResult.Failed;
            }

            // Confirmation is awaited only when both the caller and the settings for this channel
            // type ask for it; otherwise a sent shutdown counts as success.
            if (!(waitForConfirmation && confirm))
                return TransferResult.Success;

            FtpExtensions.LogDebug(Logger, "Awaiting shutdown confirmation from remote end.");
            try
            {
                // wait for client to confirm the shutdown
                long start = Environment.TickCount64;

                // Capped at 64 reads so a command-channel peer that keeps sending cannot hold the
                // shutdown open forever, even within the time limit.
                for (int attempt = 0; attempt < 64; attempt++)
                {
                    var received = await TransportUtil.ReceiveWithTimeoutAsync(transport, discardBuffer, remaining, token).ConfigureAwait(false);
                    // A read of zero or less means the peer closed its side, which is the
                    // confirmation being waited for.
                    if (received <= 0)
                    {
                        FtpExtensions.LogDebug(Logger, "Shutdown confirmed by remote end.");
                        return TransferResult.Success;
                    }
                    // A data channel should be silent by now, so any bytes are reported as a
                    // distinct result; command-channel bytes are drained and discarded.
                    if (isDataChannel)
                    {
                        FtpExtensions.LogDebug(Logger, "Received unexpected data while waiting for shutdown confirmation.");
                        return TransferResult.UnexpectedData;
                    }

                    var elapsed = Environment.TickCount64 - start;
                    // The budget is measured from the first read, not refreshed per read. For
                    // example, with a 5000 ms timeout and 4200 ms gone, the next read gets 800 ms.
                    var remainingMs = timeout.TotalMilliseconds - elapsed;
                    // Anything at or under one millisecond is treated as used up.
                    if (remainingMs <= 1)
                    {
                        FtpExtensions.LogDebug(Logger, "Shutdown not confirmed. Timed out.");
                        return TransferResult.Failed;
                    }
                    remaining = TimeSpan.FromMilliseconds(remainingMs);
                }
                FtpExtensions.LogDebug(Logger, "Shutdown not confirmed. Received too much data. Giving up.");
                return TransferResult.Failed;
            }
            catch (Exception ex)
            {
                if (IsTimeout(ex))
                    FtpExtensions.LogDebug(Logger, "Shutdown not confirmed. Timed out.");
                else if (FtpExtensions.IsCancellation(ex))
                    FtpExtensions.LogDebug(Logger, "Shutdown not confirmed. Canceled.");
                else
                {
                    FtpExtensions.LogException(Logger, LogLevel.Info, "Shutdown not confirmed. Failed: {0}", ex, true);
                    SocketException socketError = FtpExtensions.FindException<SocketException>(ex);
                    if (socketError != null)
                        FtpExtensions.Log(Logger, LogLevel.Info, "Shutdown confirmation socket error code: 0x{0:X8} ({0}).", SocketUtil.GetErrorCode(socketError));
                }
                return TransferResult.Failed;
            }
        }

        /// <summary>
        /// Cleans up TLS and other resources of this instance when it is not going to be reused.
        /// </summary>
        /// <returns>An awaitable operation.</returns>
        public async Task DisposeAsync()
        {
            // TrySet gates disposal, and returning without work when it is false makes repeat calls
            // harmless.
            if (!state.TrySet())
                return;

            // Close TLS tunnel
            await BoundedWait.WithTimeout(transport.DisposeAsync().AsTask(), settings.transportDisposeTimeout).ConfigureAwait(false);
        }
    }
}
