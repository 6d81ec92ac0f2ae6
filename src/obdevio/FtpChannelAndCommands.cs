/*
 * Wraps an accepted socket as an FTP control or data channel and parses FTP command lines into
 * handlers. FtpChannel picks its stream at construction: a TlsSocket when TLS is requested, or an
 * izdir around the raw socket otherwise. Receive, send and shutdown all pass through that stream
 * under the shared Cancellation token, and each call notifies notifier.lirkn with 1 for data
 * channels and 0 for control. SecureAsync must succeed once before SendSessionTicketAsync can be
 * used. FtpCommand splits a line into verb and argument, looks up an FtpCommandDefinition in
 * FtpCommandTable, and RunAsync invokes that definition's Handler.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using Rebex.Net.Servers;
using Rebex.Net;
using System.Threading;
using Rebex.Security.Certificates;
using System.Net.Sockets;
using Rebex;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;

#pragma warning disable 162


namespace obdevio
{
    internal class FtpChannel
    {
        /// <summary>
        /// Shared by every channel in the process and only changed through Interlocked, so
        /// concurrent data channels never get the same id at the same moment.
        /// </summary>
        private static long channelCounter;

        /// <summary>
        /// Either tlsSocket itself or an izdir over the plain socket; all I/O in this class goes
        /// through it, so TLS and plain channels share one code path.
        /// </summary>
        private readonly dyowc stream;
        /// <summary>
        /// Null when the channel was built without TLS; SecureAsync and SendSessionTicketAsync
        /// check this first.
        /// </summary>
        private readonly TlsSocket tlsSocket;
        private readonly bool isDataChannel;
        private readonly IPEndPoint localEndPoint;
        private readonly IPEndPoint remoteEndPoint;
        private readonly FileServerSettings settings;
        private readonly xlfxz notifier;
        private readonly fjzkj disposeFlag;
        private zzmsh channelLogger;
        private long bytesSent;
        private long bytesReceived;
        private bool isSecure;
        private TlsCipher cipher;
        private TlsSession session;
        private CertificateChain clientCertificate;

        public IPEndPoint LocalEndPoint
        {
            get { return localEndPoint; }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }

        /// <summary>
        /// Passed to every negotiate, read, write and shutdown call, so replacing it affects only
        /// later operations.
        /// </summary>
        public CancellationToken Cancellation { get; set; }


        public zzmsh Logger
        {
            get { return channelLogger; }
            private set { channelLogger = value; }
        }

        public long BytesSent
        {
            get { return bytesSent; }
            private set { bytesSent = value; }
        }

        public long BytesReceived
        {
            get { return bytesReceived; }
            private set { bytesReceived = value; }
        }

        public bool IsSecure
        {
            get { return isSecure; }
            private set { isSecure = value; }
        }

        public bool HasCipher
        {
            get { return Cipher != null; }
        }

        public TlsCipher Cipher
        {
            get { return cipher; }
            private set { cipher = value; }
        }

        public TlsSession Session
        {
            get { return session; }
            private set { session = value; }
        }

        public int TlsState
        {
            get { return tlsSocket.kwtro; }
        }

        public CertificateChain ClientCertificate
        {
            get { return clientCertificate; }
            private set { clientCertificate = value; }
        }

        public FtpChannel(Socket socket, bool useTls, FileServerSettings settings, bool isDataChannel, xlfxz opNotifier, zzmsh logger, CancellationToken ct)
        {
            localEndPoint = (IPEndPoint)socket.LocalEndPoint;
            remoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
            this.isDataChannel = isDataChannel;
            notifier = opNotifier;
            this.settings = settings;
            disposeFlag = new fjzkj();
            Cancellation = ct;

            // Only data channels get a numbered area name such as "Data(17)"; the control channel
            // logs under the logger it was given.
            var name = isDataChannel ? string.Format("Data({0})", GetNextId()) : null;
            Logger = isDataChannel ? FtpExtensions.WithArea(logger, name, 0) : logger;

            // Zero disables socket-level timeouts, so stalls are bounded only by cancellation and
            // the shutdown and dispose limits in settings.
            socket.ReceiveTimeout = 0;
            socket.SendTimeout = 0;

            if (useTls)
            {
                tlsSocket = new TlsSocket(socket, true);
                tlsSocket.Parameters = settings.TlsParameters;
                // Parameters is assigned from settings first and then changed, so these values
                // apply to whatever object TlsParameters returns.
                tlsSocket.Parameters.aluqz = true;
                tlsSocket.Parameters.Entity = TlsConnectionEnd.Server;
                tlsSocket.Parameters.pkdxy = 0;
                // Data channels log TLS under their own "Data(n)" name; the control channel uses
                // the "TLS" area.
                tlsSocket.LogWriter = FtpExtensions.WithArea(logger, isDataChannel ? name : "TLS", 10);
                tlsSocket.lwqnx = 0;
                tlsSocket.fpdiu = 0;
                tlsSocket.Timeout = 0;
                stream = tlsSocket;
            }
            else
            {
                stream = new izdir(socket);
            }
        }

        /// <summary>
        /// Ids cycle from 1 to 9999 and skip 0: a counter that reaches 10000 gives 0, so it is
        /// incremented again to 10001, giving 1.
        /// </summary>
        private long GetNextId()
        {
            long value = Interlocked.Increment(ref channelCounter) % 10000;
            if (value == 0)
            {
                value = Interlocked.Increment(ref channelCounter) % 10000;
            }
            return value;
        }

        /// <summary>
        /// Requires a TLS-configured channel that is not yet secure, plus at least one certificate
        /// chain. IsSecure and the cipher, session and client certificate are set only after
        /// NegotiateAsync completes. If negotiation throws or is canceled, the channel stays
        /// unsecured.
        /// </summary>
        public async Task SecureAsync(CertificateChain[] certificates)
        {
            if (tlsSocket == null)
                throw new FtpSessionException("Channel was not configured for TLS.", isDataChannel);

            if (IsSecure)
                throw new FtpSessionException("Channel is already secured with TLS.", isDataChannel);

            if (certificates.Length == 0)
                throw new FtpSessionException("No certificate specified.", isDataChannel);

            tlsSocket.Parameters.hhkey = certificates;
            await ukqfe.zvpxy(tlsSocket.NegotiateAsync(), Cancellation).ConfigureAwait(false);

            IsSecure = true;
            Cipher = tlsSocket.Cipher;
            Session = tlsSocket.Session;
            ClientCertificate = tlsSocket.ClientCertificate;

            notifier.lirkn((xrrbk)(isDataChannel ? 1 : 0));
        }

        /// <summary>
        /// Valid only on a secured control channel. It sends something through tlsSocket.yvmba only
        /// when the negotiated protocol is TLS 1.3; for earlier protocols it returns without doing
        /// anything.
        /// </summary>
        public async Task SendSessionTicketAsync()
        {
            if (isDataChannel)
                throw new FtpSessionException("Method call not intended for data channel.", true);

            if (tlsSocket == null)
                throw new FtpSessionException("Channel was not configured for TLS.", isDataChannel);

            if (!IsSecure)
                throw new FtpSessionException("Channel is not secured with TLS yet.", isDataChannel);

            if (Cipher.Protocol == TlsProtocol.TLS13)
            {
                await ukqfe.zvpxy(tlsSocket.yvmba(), Cancellation).ConfigureAwait(false);
                notifier.lirkn((xrrbk)(isDataChannel ? 1 : 0));
            }

            return;
        }

        /// <summary>
        /// Raw bytes are logged only while the channel is unsecured and verbose logging is on. The
        /// byte count and the notifier are updated even when zero bytes arrive.
        /// </summary>
        public async Task<int> ReceiveAsync(ArraySegment<byte> buffer)
        {
            int received = await rxtdm.cwyyd(stream, buffer, Cancellation).ConfigureAwait(false);

            if (!IsSecure && received > 0 && pixba.jgahj(Logger, LogLevel.Verbose))
            {
                FtpExtensions.LogVerboseData(Logger, "Received data:", FtpExtensions.Slice(buffer, 0, received));
            }

            BytesReceived += received;

            notifier.lirkn((xrrbk)(isDataChannel ? 1 : 0));

            return received;
        }

        /// <summary>
        /// Loops until the whole segment is written, advancing past each partial write; for
        /// example, 100 bytes may go out as 60 and then 40. A write that returns 0 ends the loop
        /// and leaves the rest unsent without an exception.
        /// </summary>
        public async Task SendAsync(ArraySegment<byte> buffer)
        {
            while (buffer.Count > 0)
            {
                int sent = await rxtdm.vstup(stream, buffer, Cancellation).ConfigureAwait(false);

                if (sent == 0)
                    break;

                if (!IsSecure && sent > 0 && pixba.jgahj(Logger, LogLevel.Verbose))
                {
                    FtpExtensions.LogVerboseData(Logger, "Sent data:", FtpExtensions.Slice(buffer, 0, sent));
                }

                BytesSent += sent;
                buffer = FtpExtensions.Skip(buffer, sent);

                notifier.lirkn((xrrbk)(isDataChannel ? 1 : 0));
            }
        }

        /// <summary>
        /// The first phase maps the bounded stream.ShutdownAsync outcome to ebaga. Success gives
        /// tqmoy, a timeout gives yhduv, and a cancel or fault is logged and gives ccogm. When it
        /// succeeded and settings.rpxft is set, the second phase keeps reading from the remote end
        /// until a read yields 0 or less or the faywn budget runs out.
        /// </summary>
        public async Task<ebaga> ShutdownAsync(ArraySegment<byte> buffer)
        {
            FtpExtensions.LogDebug(Logger, "Shutting down {0} connection.", isDataChannel ? "data" : "control");

            // The deadline is measured from before the first phase, so both phases share a single
            // faywn budget.
            int start = Environment.TickCount;

            ebaga result = await xheww.dpjrt<ebaga>(
                ukqfe.xgtwy(stream.ShutdownAsync(), settings.faywn, Cancellation), task =>
                {
                    if (FtpExtensions.WasCancelled(task))
                    {
                        FtpExtensions.LogDebug(Logger, "Shutdown canceled.");
                    }
                    else if (FtpExtensions.TimedOut(task))
                    {
                        FtpExtensions.LogDebug(Logger, "Shutdown timed out.");
                        return ebaga.yhduv;
                    }
                    else if (task.IsFaulted)
                    {
                        FtpExtensions.LogException(Logger, LogLevel.Debug, "Shutdown failed: {0}",
                            task.Exception, true);
                    }
                    else
                    {
                        return ebaga.tqmoy;
                    }
                    return ebaga.ccogm;
                }).ConfigureAwait(false);

            if (result == ebaga.tqmoy && settings.rpxft)
            {
                bool lastAttempt = false;
                int deadline = start + (int)settings.faywn.TotalMilliseconds;
                do
                {
                    // For example, with faywn at 5000 ms and start at 1000, the deadline is 6000.
                    // If only 1 ms or less is left, one final 1 ms read is allowed, and the next
                    // pass returns yhduv.
                    int remaining = deadline - Environment.TickCount;
                    if (remaining <= 1)
                    {
                        if (lastAttempt)
                        {
                            FtpExtensions.LogDebug(Logger, "Shutdown timed out.");
                            return ebaga.yhduv;
                        }

                        remaining = 1;
                        lastAttempt = true;
                    }

                    FtpExtensions.LogDebug(Logger, "Awaiting shutdown confirmation from remote end.");

                    int read = await xheww.pacie<int, int>(rxtdm.jsqkl(stream, buffer, remaining, Cancellation),
                        task =>
                        {
                            if (FtpExtensions.WasCancelled(task))
                            {
                                FtpExtensions.LogDebug(Logger, "Shutdown canceled.");
                            }
                            else if (FtpExtensions.TimedOut(task))
                            {
                                FtpExtensions.LogDebug(Logger, "Shutdown timed out.");
                                // The callback writes the captured result so the caller sees the
                                // timeout or failure, then returns 0 to end the loop.
                                result = ebaga.yhduv;
                                return 0;
                            }
                            else if (task.IsFaulted)
                            {
                                FtpExtensions.LogException(Logger, LogLevel.Debug, "Shutdown failed: {0}",
                                    task.Exception, true);
                            }
                            else
                            {
                                FtpExtensions.LogDebug(Logger, "Shutdown confirmed by remote end.");
                                return task.Result;
                            }

                            result = ebaga.ccogm;
                            return 0;

                        }).ConfigureAwait(false);

                    // A normal read of 0 ends the loop with result still tqmoy; positive reads
                    // count as activity and the loop waits again.
                    if (read <= 0)
                        break;

                    notifier.lirkn((xrrbk)(isDataChannel ? 1 : 0));
                } while (true);
            }

            return result;
        }

        /// <summary>
        /// Runs the stream dispose, bounded by settings.asfva, only when disposeFlag.qpucl()
        /// returns true; otherwise it returns at once.
        /// </summary>
        public async Task DisposeAsync()
        {
            if (!disposeFlag.qpucl())
                return;

            await ukqfe.pnztg(stream.DisposeAsync(), settings.asfva).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The default value has a null definition, which IsUninitialized reports and which makes
    /// RunAsync throw.
    /// </summary>
    internal struct FtpCommand
    {
        public string Verb;
        public string Argument;
        private FtpCommandDefinition definition;

        public string HelpText {get {return definition.HelpText;}}

        public bool RequiresLogin {get {return definition.RequiresLogin;}}

        public bool AllowedDuringTransfer {get {return definition.AllowedDuringTransfer;}}

        public bool ClosesSession {get {return definition.ClosesSession;}}

        public bool IsUninitialized {get {return definition == null;}}

        public bool IsUnknown { get { return definition == FtpCommandTable.UnknownCommand; } }

        /// <summary>
        /// Splits at the first space only: "RETR a b.txt" gives Verb "RETR" and Argument "a b.txt".
        /// "NOOP " gives Argument empty, because 5 &lt; 5 fails.
        /// </summary>
        public FtpCommand(string command)
        {
            // split to command/arguments
            int argsStart = command.IndexOf(' ');
            if (argsStart >= 0)
            {
                Verb = command.Substring(0, argsStart);
                Argument = argsStart + 1 < command.Length ? command.Substring(argsStart + 1) : string.Empty;
            }
            else
            {
                Verb = command;
                Argument = string.Empty;
            }

            // find command
            if (FtpCommandTable.Commands.TryGetValue(Verb, out definition))
            {
                Verb = definition.Name;
            }
            else
            {
                Verb = Verb.ToUpperInvariant();
                definition = FtpCommandTable.UnknownCommand;
            }
        }

        /// <summary>
        /// Hands the session, the normalized verb and the argument to the definition's handler and
        /// returns its task without awaiting it.
        /// </summary>
        public Task RunAsync(FtpSessionHandler session)
        {
            if (definition == null)
                throw new InvalidOperationException("Command was not initialized.");

            return definition.Handler(session, Verb, Argument);
        }
    }

    /// <summary>
    /// Immutable entry of the command table; by default a command requires login, is refused during
    /// a transfer and keeps the session open.
    /// </summary>
    internal class FtpCommandDefinition
    {
        public string Name { get; private set; }
        public Func<FtpSessionHandler, string, string, Task> Handler { get; private set; }
        public string HelpText { get; private set; }
        public bool RequiresLogin { get; private set; }
        public bool AllowedDuringTransfer { get; private set; }
        public bool ClosesSession { get; private set; }

        public FtpCommandDefinition(string name, Func<FtpSessionHandler, string, string, Task> handler, string helpText,
            bool requiresLogin = true, bool allowedDuringTransfer = false, bool closesSession = false)
        {
            this.Name = name;
            this.Handler = handler;
            this.HelpText = helpText;
            this.RequiresLogin = requiresLogin;
            this.AllowedDuringTransfer = allowedDuringTransfer;
            this.ClosesSession = closesSession;
        }
    }
}
