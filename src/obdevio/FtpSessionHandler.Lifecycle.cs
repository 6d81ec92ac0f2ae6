/*
 * Runs the life of one FTP control session. The constructor wires a three-level cancellation
 * chain, a timeout tracker, the control channel, and the command reader and response writer that
 * share it. Start moves the state to Starting and launches RunAsync without awaiting it. Dispose,
 * also reached through hjjmp.vflbe, launches CloseSessionAsync: it moves to Closing, cancels the
 * session, waits a bounded time for the main task, then awaits a fixed series of cleanup steps
 * before marking the session Closed and raising Closed. Hand-written state machines abort a
 * running transfer, accept a passive data socket, discard a pending data connection and close the
 * control connection, each keeping its awaiter in a field while suspended. Shared 425 and 426
 * replies are built once in the static constructor, and the logging helpers forward to
 * FtpExtensions with the session's log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net.Servers.Ftp;
using Rebex.Net.Servers;

namespace obdevio
{
    internal partial class FtpSessionHandler : hjjmp, IDisposable, hetrp, Rebex.Net.Protocols.Ssh.IOutgoingChannel
	{
        /// <summary>
        /// Carries one of two outcomes of opening a data connection: a ready channel or an error
        /// reply. The implicit conversions let code that returns this struct return a drofv or a
        /// cvrzp directly. The field that was not set keeps its default of null, and callers tell
        /// the cases apart by testing Channel for null.
        /// </summary>
        private struct DataConnectionResult
        {
            /// <summary>
            /// Success case: only Channel is set, so Error stays null.
            /// </summary>
            public static implicit operator FtpSessionHandler.DataConnectionResult(drofv channel)
            {
                return new FtpSessionHandler.DataConnectionResult
                {
                    Channel = channel
                };
            }
            /// <summary>
            /// Failure case: only Error is set. Channel stays null, so
            /// DiscardPendingDataConnectionStateMachine finds no channel to close for this result.
            /// </summary>
            public static implicit operator FtpSessionHandler.DataConnectionResult(cvrzp error)
            {
                return new FtpSessionHandler.DataConnectionResult
                {
                    Error = error
                };
            }
            public drofv Channel;
            public cvrzp Error;
        }
        private readonly cvrzp outputMessage = new cvrzp();
        /// <summary>
        /// The attribute names the state machine type that does the work. This method only copies
        /// the arguments into a fresh struct, sets state to -1 (not yet run), hands the struct by
        /// reference to builder.lltmb and returns the builder's task, vtwdr. The same set-up
        /// pattern repeats for RunAsync, InitializeAsync, ProcessCommandsAsync, ReadCommandAsync
        /// and CloseSessionAsync.
        /// </summary>
        [lwlxo(typeof(FtpSessionHandler.CreateDataConnectionStateMachine))]
        private Task<FtpSessionHandler.DataConnectionResult> CreateDataConnectionAsync(Socket socket, bool secure, CancellationToken cancellationToken)
        {
            FtpSessionHandler.CreateDataConnectionStateMachine stateMachine = default(FtpSessionHandler.CreateDataConnectionStateMachine);
            stateMachine.builder = zdtqd<FtpSessionHandler.DataConnectionResult>.tuskc();
            stateMachine.owner = this;
            stateMachine.socket = socket;
            stateMachine.secure = secure;
            stateMachine.cancellationToken = cancellationToken;
            stateMachine.state = -1;
            stateMachine.builder.lltmb<FtpSessionHandler.CreateDataConnectionStateMachine>(ref stateMachine);
            return stateMachine.builder.vtwdr;
        }
        private bool IsExpectedFailure(Exception exception)
        {
            // Decides whether an exception counts as an expected connection-level failure:
            // FtpSessionException, xydla, TLS, socket and timeout exceptions, plus anything
            // FtpExtensions.IsCancellation accepts. Any other exception type returns false.
            return exception is FtpSessionException || exception is xydla || exception is Rebex.Net.TlsException || exception is SocketException || exception is TimeoutException || FtpExtensions.IsCancellation(exception);
        }
        /// <summary>
        /// Returns a token for the next data-connection attempt. A cancelled dataCancellation
        /// cannot be reset, so it is disposed and replaced by a fresh source linked to
        /// controlCancellation. Session-wide cancellation still flows through, but an earlier
        /// per-transfer cancel does not poison the next attempt.
        /// </summary>
        private CancellationToken GetDataCancellationToken()
        {
            // If the current source was never cancelled, the same token is returned on every call,
            // so successive attempts share one source. For example, after
            // AbortTransferStateMachine calls dataCancellation.Cancel, the next call here disposes
            // that source and hands out a token from a new one.
            if (this.dataCancellation.IsCancellationRequested)
            {
                this.dataCancellation.Dispose();
                // The replacement is linked to controlCancellation, not sessionCancellation.
                // Cancelling either of those higher levels therefore still reaches the new data
                // token.
                this.dataCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.controlCancellation.Token);
            }
            return this.dataCancellation.Token;
        }
        /// <summary>
        /// Zeroes restartOffset and calls bhztn on the timeout tracker timeouts; both are reset
        /// together.
        /// </summary>
        private void ClearRestartAndTiming()
        {
            this.restartOffset = 0L;
            this.timeouts.bhztn();
        }
        /// <summary>
        /// Both overloads build an FtpSessionException with false as the second constructor
        /// argument. The format overload first formats the text through zwsqb.joqrh and then defers
        /// to this one.
        /// </summary>
        private static FtpSessionException CreateSessionException(string message)
        {
            return new FtpSessionException(message, false);
        }
        private static FtpSessionException CreateSessionException(string format, params object[] args)
        {
            return FtpSessionHandler.CreateSessionException(zwsqb.joqrh(format, args));
        }
        private static void RunIgnoringErrors(Action action)
        {
            FtpSessionHandler.RunWithErrorHandler(action, FtpSessionHandler.ignoreErrorHandler);
        }
        /// <summary>
        /// Every exception thrown by action is caught and handed to errorHandler, so the caller
        /// continues normally. An exception thrown by errorHandler itself is not caught here and
        /// reaches the caller. The Close and LogError methods of the closer classes below have the
        /// two delegate shapes this method takes.
        /// </summary>
        private static void RunWithErrorHandler(Action action, Action<System.Exception> errorHandler)
        {
            try
            {
                action();
            }
            catch (System.Exception obj)
            {
                errorHandler(obj);
            }
        }
        /// <summary>
        /// Field order matters here. settings is copied from host.Settings before it is read for
        /// the timeouts, the TLS mode, the channel and the encodings. The session starts in
        /// directory "/", with transfer type uenck.lzgnf and MlstFacts.DefaultFacts as the fact
        /// set. tlsMode starts from settings.FtpExplicitMode.
        /// </summary>
        public FtpSessionHandler(FtpModuleHost host, int sessionId, System.Net.Sockets.Socket socket, Rebex.Net.SslMode mode, Rebex.Security.Certificates.CertificateChain[] certificates, string welcomeMessage)
        {
            this.host = host;
            this.sessionId = sessionId;
            this.sslMode = mode;
            this.certificates = certificates;
            this.settings = host.Settings;
            this.welcomeMessage = welcomeMessage;
            this.sessionState = new elzuf();
            // The log is created for this session's id, and LogWriter reads and replaces its fslwa
            // writer.
            this.log = new ajcby(KnownTypeFilter.SessionType, new int?(sessionId));
            // Taken in UTC once per session; hjjmp.tchdv and hetrp.pwmdz both return this value.
            this.startTime = DateTime.UtcNow;
            this.tlsMode = this.settings.FtpExplicitMode;
            this.currentDirectory = "/";
            this.transferType = uenck.lzgnf;
            this.features = MlstFacts.DefaultFacts;
            // The cancellation chain is sessionCancellation → controlCancellation →
            // dataCancellation. Cancelling sessionCancellation when the session closes reaches both
            // children. Cancelling dataCancellation for one transfer leaves controlCancellation and
            // the control connection untouched.
            this.sessionCancellation = new CancellationTokenSource();
            this.controlCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.sessionCancellation.Token);
            this.dataCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.controlCancellation.Token);
            // Control and data timeouts are passed in whole milliseconds; the cast drops any
            // fraction of a millisecond, so 1.9 ms becomes 1. Timeout events go to OnTimeout, and
            // errors raised by the tracker are logged through OnTimerError.
            this.timeouts = new slavr(new Action<xrrbk>(this.OnTimeout), (long)this.settings.FtpControlConnectionTimeout.TotalMilliseconds, (long)this.settings.FtpDataConnectionTimeout.TotalMilliseconds, new Action<string, System.Exception>(this.OnTimerError));
            // With implicit TLS the control socket closes itself automatically. Otherwise it does
            // so only when TlsUnavailable is false.
            bool autoclose = this.sslMode == Rebex.Net.SslMode.Implicit || !this.TlsUnavailable;
            // The control connection gets controlCancellation's token rather than
            // dataCancellation's, so cancelling a single data transfer never tears down the control
            // channel.
            this.controlChannel = new drofv(socket, autoclose, this.settings, false, this.timeouts, this.log, this.controlCancellation.Token);
            // The reader and the writer use the same channel and the same settings.FtpEncoding, so
            // commands are decoded with the same encoding that replies are encoded with.
            this.commandReader = new CommandReader(this.controlChannel, this.settings.FtpEncoding, this.settings.hotde);
            this.responseWriter = new zpfsw(this.controlChannel, this.settings.FtpEncoding);
            // ClientName becomes "FTP(" followed by the remote end point and ")", built from
            // controlChannel.ioavq, the same value RemoteEndPoint returns. The public setter can
            // replace it later.
            this.ClientName = zwsqb.ilcsh("FTP({0})", this.controlChannel.ioavq);
        }
        /// <summary>
        /// The same session object is stored both as serverSession and as the public Session
        /// property.
        /// </summary>
        internal void BindSession(Rebex.Net.Servers.ServerSession session)
        {
            this.serverSession = session;
            this.Session = session;
        }
        /// <summary>
        /// Receives the TaskCompletionSource that Start creates. Its Task is stored in
        /// completionTask, which CloseSessionStateMachine waits on for at most settings.wbosq.
        /// </summary>
        [lwlxo(typeof(FtpSessionHandler.ja))]
        private Task RunAsync(TaskCompletionSource<object> completion)
        {
            FtpSessionHandler.ja stateMachine = default(FtpSessionHandler.ja);
            stateMachine.pylfl = kvihs.llpnj();
            stateMachine.yezhg = this;
            stateMachine.psxgr = completion;
            stateMachine.oaien = -1;
            stateMachine.pylfl.wqiax<FtpSessionHandler.ja>(ref stateMachine);
            return stateMachine.pylfl.obgmu;
        }
        /// <summary>
        /// Uses the same set-up pattern with only the owner as input; the Task&lt;bool&gt; comes
        /// from builder.vtwdr.
        /// </summary>
        [lwlxo(typeof(FtpSessionHandler.iw))]
        private Task<bool> InitializeAsync()
        {
            FtpSessionHandler.iw stateMachine = default(FtpSessionHandler.iw);
            stateMachine.vppkq = zdtqd<bool>.tuskc();
            stateMachine.czxnf = this;
            stateMachine.bsnbr = -1;
            stateMachine.vppkq.lltmb<FtpSessionHandler.iw>(ref stateMachine);
            return stateMachine.vppkq.vtwdr;
        }
        /// <summary>
        /// Uses the same set-up pattern with only the owner as input; the returned Task comes from
        /// builder.obgmu.
        /// </summary>
        [lwlxo(typeof(FtpSessionHandler.jb))]
        private Task ProcessCommandsAsync()
        {
            FtpSessionHandler.jb stateMachine = default(FtpSessionHandler.jb);
            stateMachine.rezxj = kvihs.llpnj();
            stateMachine.fedvw = this;
            stateMachine.amjfz = -1;
            stateMachine.rezxj.wqiax<FtpSessionHandler.jb>(ref stateMachine);
            return stateMachine.rezxj.obgmu;
        }
        [lwlxo(typeof(FtpSessionHandler.jc))]
        private Task<string> ReadCommandAsync()
        {
            FtpSessionHandler.jc stateMachine = default(FtpSessionHandler.jc);
            stateMachine.ttvvl = zdtqd<string>.tuskc();
            stateMachine.ilyog = this;
            stateMachine.xovsd = -1;
            stateMachine.ttvvl.lltmb<FtpSessionHandler.jc>(ref stateMachine);
            return stateMachine.ttvvl.vtwdr;
        }
        /// <summary>
        /// A second Start, or a Start after closing, is refused by TrySetState. sessionState.cllcu
        /// then chooses the message: when it is true the exception says the session was already
        /// closed, otherwise it says the session was already started. Either way nothing is
        /// launched and timeouts.klakd is not called.
        /// </summary>
        public void Start()
        {
            if (!this.TrySetState(Rebex.Net.Servers.Ftp.FtpState.Starting))
            {
                if (this.sessionState.cllcu)
                {
                    throw new InvalidOperationException("Session was already closed.");
                }
                throw new InvalidOperationException("Session was already started.");
            }
            this.LogDebug("Starting session.");
            // The completion source's task is kept in completionTask so that closing can wait for
            // the main session task to finish.
            TaskCompletionSource<object> taskCompletionSource = new TaskCompletionSource<object>();
            this.completionTask = taskCompletionSource.Task;
            // RunAsync runs without being awaited. A fault is only logged through LogStartFault, so
            // Start returns before the session loop ends.
            xheww.wrsif(this.RunAsync(taskCompletionSource), new Action<Task>(this.LogStartFault));
            // klakd on timeouts is called only after the main task has been launched.
            this.timeouts.klakd();
            this.LogDebug("Session started.");
        }
        /// <summary>
        /// Dispose also runs without being awaited; faults in the close sequence are only logged
        /// through LogCloseFault. A second call finds the state change to Closing refused and does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            xheww.wrsif(this.CloseSessionAsync(), new Action<Task>(this.LogCloseFault));
        }
        [lwlxo(typeof(FtpSessionHandler.CloseSessionStateMachine))]
        private Task CloseSessionAsync()
        {
            FtpSessionHandler.CloseSessionStateMachine stateMachine = default(FtpSessionHandler.CloseSessionStateMachine);
            stateMachine.builder = kvihs.llpnj();
            stateMachine.owner = this;
            stateMachine.state = -1;
            stateMachine.builder.wqiax<FtpSessionHandler.CloseSessionStateMachine>(ref stateMachine);
            return stateMachine.builder.obgmu;
        }
        /// <summary>
        /// Delegates to sessionState.ttluy. Start and CloseSessionStateMachine use the return value
        /// to detect a refused change, while the final change to Closed ignores it.
        /// </summary>
        private bool TrySetState(Rebex.Net.Servers.Ftp.FtpState state)
        {
            return this.sessionState.ttluy(state);
        }
        public int Id => this.sessionId;
        public object Session
        {
            get
            {
                return this.boundSession;
            }
            set
            {
                this.boundSession = value;
            }
        }
        /// <summary>
        /// Exposes the user field through the hjjmp interface.
        /// </summary>
        object hjjmp.dxulb => this.user;
        public EndPoint LocalEndPoint => this.controlChannel.buwbq;
        public EndPoint RemoteEndPoint => this.controlChannel.ioavq;
        public string ClientName
        {
            get
            {
                return this.clientName;
            }
            set
            {
                this.clientName = value;
            }
        }
        public ILogWriter LogWriter
        {
            get
            {
                return this.log.fslwa;
            }
            set
            {
                this.log.fslwa = value;
            }
        }
        /// <summary>
        /// The internal state object is translated to an xitfa value by
        /// FtpExtensions.GetServerState rather than exposed as is.
        /// </summary>
        xitfa hjjmp.bvzci => FtpExtensions.GetServerState(this.sessionState);
        DateTime hjjmp.tchdv => this.startTime;
        /// <summary>
        /// Returns a new one-element array holding this handler on every call.
        /// </summary>
        hetrp[] hjjmp.pskbx()
        {
            return new FtpSessionHandler[1]
            {
                this
            };
        }
        /// <summary>
        /// Closing through the hjjmp interface takes the same path as Dispose, including its
        /// fire-and-forget close.
        /// </summary>
        void hjjmp.vflbe()
        {
            this.Dispose();
        }
        /// <summary>
        /// The add and remove accessors use a lock-free compare-and-swap loop. They retry until no
        /// other thread has changed closedHandler between the read and the swap.
        /// </summary>
        public event EventHandler<vplae<Exception>> Closed
        {
            add
            {
                // Example of the loop: thread A reads null and combines it with h1. If thread B
                // has meanwhile stored h2, CompareExchange returns h2, which differs from value3,
                // so A retries and combines h1 into h2. No subscription is lost.
                EventHandler<vplae<System.Exception>> value2 = this.closedHandler;
                while (true)
                {
                    var value3 = value2;
                    var value4 = (EventHandler<vplae<System.Exception>>)Delegate.Combine(value3, value);
                    value2 = Interlocked.CompareExchange(ref this.closedHandler, value4, value3);
                    if (object.ReferenceEquals(value2, value3))
                    {
                        break;
                    }
                }
            }
            remove
            {
                EventHandler<vplae<System.Exception>> value2 = this.closedHandler;
                while (true)
                {
                    var value3 = value2;
                    // Delegate.Remove takes out the last matching entry of the invocation list. If
                    // the handler is not subscribed, the list is returned unchanged and the swap
                    // still succeeds, so removing an unknown handler is a no-op.
                    var value4 = (EventHandler<vplae<System.Exception>>)Delegate.Remove(value3, value);
                    value2 = Interlocked.CompareExchange(ref this.closedHandler, value4, value3);
                    if (object.ReferenceEquals(value2, value3))
                    {
                        break;
                    }
                }
            }
        }
        private void OnClosed(System.Exception exception)
        {
            // The handler list is copied to a local first, so a concurrent remove between the null
            // check and the call cannot cause a null invocation.
            var eventHandler = this.closedHandler;
            if (eventHandler != null)
            {
                // Handlers run synchronously on the thread that finishes closing. One that throws
                // lets the exception escape CloseSessionStateMachine's finally block, which faults
                // the close task; LogCloseFault then logs it.
                eventHandler(this, new vplae<System.Exception>(exception));
            }
        }
        string hetrp.bsyqb => FtpSessionHandler.ProtocolName;
        DateTime hetrp.pwmdz => this.startTime;
        /// <summary>
        /// The two hetrp counters are read live from controlChannel's qxbkt and ysypr on each
        /// access.
        /// </summary>
        long hetrp.thbji => this.controlChannel.qxbkt;
        long hetrp.xydyz => this.controlChannel.ysypr;
        Rebex.Net.Protocols.Ssh.ISubsystem hetrp.gdzzb => throw new NotSupportedException();
        /// <summary>
        /// True only while the state is exactly Closing. Once the session reaches Closed this
        /// returns false again.
        /// </summary>
        bool Rebex.Net.Protocols.Ssh.IOutgoingChannel.Closing => this.sessionState.pqugc == Rebex.Net.Servers.Ftp.FtpState.Closing;
        int Rebex.Net.Protocols.Ssh.IOutgoingChannel.Id => this.sessionId;
        /// <summary>
        /// Of the IOutgoingChannel members, only Closing and Id give values. Both Send overloads,
        /// AdjustWindow, Close and EndOfFile throw NotSupportedException, as does hetrp.gdzzb.
        /// </summary>
        int Rebex.Net.Protocols.Ssh.IOutgoingChannel.Send(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
        int Rebex.Net.Protocols.Ssh.IOutgoingChannel.Send(int dataType, byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
        void Rebex.Net.Protocols.Ssh.IOutgoingChannel.AdjustWindow()
        {
            throw new NotSupportedException();
        }
        void Rebex.Net.Protocols.Ssh.IOutgoingChannel.Close(int? exitCode)
        {
            throw new NotSupportedException();
        }
        void Rebex.Net.Protocols.Ssh.IOutgoingChannel.EndOfFile()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// The logging helpers add nothing of their own; each forwards to the matching
        /// FtpExtensions method with this session's log.
        /// </summary>
        internal void LogVerbose(string message)
        {
            FtpExtensions.LogVerbose(this.log, message);
        }
        internal void LogVerbose(string format, object arg)
        {
            FtpExtensions.LogVerbose(this.log, format, arg);
        }
        internal void LogDebug(string message)
        {
            FtpExtensions.LogDebug(this.log, message);
        }
        internal void LogDebug(string format, object arg)
        {
            FtpExtensions.LogDebug(this.log, format, arg);
        }
        internal void LogDebug(string format, object arg0, object arg1)
        {
            FtpExtensions.LogDebug(this.log, format, arg0, arg1);
        }
        internal void LogInfo(string message)
        {
            FtpExtensions.LogInfo(this.log, message);
        }
        internal void LogInfo(string format, object arg)
        {
            FtpExtensions.LogInfo(this.log, format, arg);
        }
        internal void LogInfo(string format, object arg0, object arg1)
        {
            FtpExtensions.LogInfo(this.log, format, arg0, arg1);
        }
        /// <summary>
        /// Failures are logged at Info level, not Error. details defaults to true and is passed on
        /// to LogException.
        /// </summary>
        internal void LogFailure(string format, System.Exception exception, bool details = true)
        {
            this.LogException(Rebex.LogLevel.Info, format, exception, details);
        }
        internal void LogError(string message)
        {
            FtpExtensions.LogError(this.log, message);
        }
        internal void LogError(string format, object arg)
        {
            FtpExtensions.LogError(this.log, format, arg);
        }
        internal void LogException(Rebex.LogLevel level, string format, System.Exception exception, bool details = true)
        {
            FtpExtensions.LogException(this.log, level, format, exception, details);
        }
        /// <summary>
        /// The replies are built once and shared by every session through static fields. Each qxbak
        /// call adds one line to its reply.
        /// </summary>
        static FtpSessionHandler()
        {
            cvrzp cvrzp = new cvrzp();
            // The six 425 replies tell apart a data connection that could not be opened, one whose
            // opening timed out, one whose securing timed out, one that could not be secured, and
            // two TLS session resumption outcomes.
            cvrzp.qxbak("425 Cannot open data connection.");
            FtpSessionHandler.cannotOpenDataResponse = cvrzp;
            cvrzp cvrzp2 = new cvrzp();
            cvrzp2.qxbak("425 Attempt to open data connection timed out.");
            FtpSessionHandler.openDataTimedOutResponse = cvrzp2;
            cvrzp cvrzp3 = new cvrzp();
            cvrzp3.qxbak("425 Attempt to secure data connection timed out.");
            FtpSessionHandler.secureDataTimedOutResponse = cvrzp3;
            cvrzp cvrzp4 = new cvrzp();
            cvrzp4.qxbak("425 Cannot secure data connection.");
            FtpSessionHandler.cannotSecureDataResponse = cvrzp4;
            cvrzp cvrzp5 = new cvrzp();
            cvrzp5.qxbak("425 Cannot secure data connection - TLS session resumption required.");
            FtpSessionHandler.resumptionRequiredResponse = cvrzp5;
            cvrzp cvrzp6 = new cvrzp();
            cvrzp6.qxbak("425 Cannot secure data connection - TLS session resumption failed.");
            FtpSessionHandler.resumptionFailedResponse = cvrzp6;
            cvrzp cvrzp7 = new cvrzp();
            // Two lines in this order. In FTP, the 426 reply for the interrupted transfer comes
            // before the 226 reply that acknowledges ABOR.
            cvrzp7.qxbak("426 Transfer aborted.");
            cvrzp7.qxbak("226 'ABOR' OK.");
            FtpSessionHandler.transferAbortedResponse = cvrzp7;
            // ignoreErrorHandler is a handler that ignores errors. RunIgnoringErrors runs an action
            // and discards any exception it throws.
            FtpSessionHandler.ignoreErrorHandler = FtpSessionHandler.ErrorIgnorer.Instance.Ignore;
        }
        /// <summary>
        /// Cancellation is tested before timeout. For example, an exception that contains both a
        /// cancellation and a timeout is logged only as "canceled" at Debug level. Anything that is
        /// neither goes to LogFailure with details.
        /// </summary>
        private void LogTransferError(System.Exception exception)
        {
            if (FtpExtensions.ContainsCancellation(exception))
            {
                this.LogDebug("Data transfer was canceled.");
                return;
            }
            if (FtpExtensions.ContainsTimeout(exception))
            {
                this.LogInfo("Data transfer timed out.");
                return;
            }
            this.LogFailure("Data transfer failed: {0}", exception, true);
        }
        private void LogControlCloseError(System.Exception exception)
        {
            this.LogFailure("An error occurred while closing control connection: {0}", exception, true);
        }
        private void LogDataCloseError(System.Exception exception)
        {
            this.LogFailure("An error occurred while closing data connection: {0}", exception, true);
        }
        /// <summary>
        /// Logs the same text as LogDataCloseError.
        /// </summary>
        private void LogDiscardCloseError(System.Exception exception)
        {
            this.LogFailure("An error occurred while closing data connection: {0}", exception, true);
        }
        /// <summary>
        /// The timeout tracker supplies its own format string, which is passed through unchanged to
        /// LogFailure.
        /// </summary>
        private void OnTimerError(string format, System.Exception exception)
        {
            this.LogFailure(format, exception, true);
        }
        /// <summary>
        /// Only a faulted task is logged. Success or cancellation leaves nothing in the log, and
        /// task.Exception is the AggregateException that wraps the fault.
        /// </summary>
        private void LogStartFault(Task task)
        {
            if (task.IsFaulted)
            {
                this.LogInfo("An error occurred while starting session: {0}", task.Exception);
            }
        }
        private void LogCloseFault(Task task)
        {
            if (task.IsFaulted)
            {
                this.LogInfo("An error occurred while closing session: {0}", task.Exception);
            }
        }
        /// <summary>
        /// A TimeoutException here means the wait for completionTask ran past settings.wbosq. That
        /// is logged at Debug only, and the close sequence continues either way.
        /// </summary>
        private void LogWaitError(System.Exception exception)
        {
            if (exception is TimeoutException)
            {
                this.LogDebug("Waiting for main session task timed out.");
            }
            else
            {
                this.LogFailure("An error occurred while waiting for main session task completion: {0}", exception, true);
            }
        }
        /// <summary>
        /// Captures the directory, the completed flag and the session. Close can then run as an
        /// Action while LogError reports a failure through the session, the two shapes
        /// RunWithErrorHandler takes. Close passes completed to olqvx.
        /// </summary>
        private sealed class DirectoryCloser
        {
            public edmfs directory;
            public bool completed;
            public FtpSessionHandler session;
            internal void Close()
            {
                this.directory.olqvx(this.completed);
            }
            internal void LogError(System.Exception exception)
            {
                this.session.LogFailure("An error occurred while closing directory: {0}", exception, true);
            }
        }
        /// <summary>
        /// Same arrangement as DirectoryCloser, for a zgwxm file: Close passes completed to olqvx,
        /// and LogError reports "closing file" failures.
        /// </summary>
        private sealed class FileCloser
        {
            public zgwxm file;
            public bool completed;
            public FtpSessionHandler session;
            internal void Close()
            {
                this.file.olqvx(this.completed);
            }
            internal void LogError(System.Exception exception)
            {
                this.session.LogFailure("An error occurred while closing file: {0}", exception, true);
            }
        }
        /// <summary>
        /// The single shared instance backs ignoreErrorHandler. Ignore has an empty body, so
        /// RunIgnoringErrors drops every exception.
        /// </summary>
        [Serializable]
        private sealed class ErrorIgnorer
        {
            public static readonly FtpSessionHandler.ErrorIgnorer Instance = new FtpSessionHandler.ErrorIgnorer();
            internal void Ignore(System.Exception exception)
            {
            }
        }
        /// <summary>
        /// Binds a listening socket so that closing it can be passed around as an Action.
        /// </summary>
        private sealed class ListenerCloser
        {
            public System.Net.Sockets.Socket listener;
            internal void Close()
            {
                this.listener.Close();
            }
        }
        /// <summary>
        /// Wraps the BeginConnect/EndConnect pair for one socket and endpoint. EndConnect lets a
        /// connect failure propagate as an exception and returns qnfwx.wignj on success, and Close
        /// closes the socket.
        /// </summary>
        private sealed class SocketConnector
        {
            public System.Net.Sockets.Socket socket;
            public IPEndPoint endPoint;
            internal void BeginConnect(AsyncCallback callback)
            {
                this.socket.BeginConnect(this.endPoint, callback, null);
            }
            internal qnfwx EndConnect(IAsyncResult asyncResult)
            {
                this.socket.EndConnect(asyncResult);
                return qnfwx.wignj;
            }
            internal void Close()
            {
                this.socket.Close();
            }
        }
        /// <summary>
        /// Binds a socket so that closing it can be passed around as an Action.
        /// </summary>
        private sealed class SocketCloser
        {
            public System.Net.Sockets.Socket socket;
            internal void Close()
            {
                this.socket.Close();
            }
        }
        /// <summary>
        /// This state machine cancels and waits for a pending transfer held in transferTask. When
        /// keep is false it first clears the field so no one else picks up the task. Waiting is
        /// capped by settings.aekkl, and failures are logged through LogTransferError and not
        /// rethrown.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct AbortTransferStateMachine : njeeu
        {
            /// <summary>
            /// State convention shared by every machine here: -1 while running, a non-negative
            /// value while suspended at an await, -2 once finished.
            /// </summary>
            public int state;
            public kvihs builder;
            public FtpSessionHandler owner;
            public bool keep;
            private egtua pendingAwaiter;
            void njeeu.xzibe()
            {
                int state = this.state;
                FtpSessionHandler session = this.owner;
                try
                {
                    egtua awaiter;
                    if (state != 0)
                    {
                        // When no transfer is pending, nothing is cancelled or awaited and the
                        // machine completes at once.
                        Task<ebaga> task = session.transferTask;
                        if (task != null)
                        {
                            if (!this.keep)
                            {
                                session.transferTask = null;
                            }
                            // Cancelling dataCancellation stops only the current transfer; the
                            // session remains open.
                            session.dataCancellation.Cancel();
                            // The transfer task is awaited for at most settings.aekkl through
                            // ukqfe.xvdsu. CatchException sends any fault to LogTransferError, so
                            // a failing or slow transfer does not fault the abort itself.
                            awaiter = xheww.dgvyf(FtpExtensions.CatchException(ukqfe.xvdsu<ebaga>(task, session.settings.aekkl), session.LogTransferError), false).digmv();
                            // If the wait is not done yet, the awaiter is saved and state becomes
                            // 0. builder.bjqro registers this machine as the continuation, which
                            // re-enters xzibe later in the else branch below.
                            if (!awaiter.zleao)
                            {
                                this.state = 0;
                                this.pendingAwaiter = awaiter;
                                this.builder.bjqro<egtua, FtpSessionHandler.AbortTransferStateMachine>(ref awaiter, ref this);
                                return;
                            }
                            awaiter.mflqe();
                        }
                    }
                    else
                    {
                        awaiter = this.pendingAwaiter;
                        this.pendingAwaiter = default(egtua);
                        this.state = -1;
                        awaiter.mflqe();
                    }
                }
                catch (System.Exception exception)
                {
                    // Any exception that escapes faults the abort task through builder.ecaro;
                    // otherwise cikrj completes it normally.
                    this.state = -2;
                    this.builder.ecaro(exception);
                    return;
                }
                this.state = -2;
                this.builder.cikrj();
            }
            [DebuggerHidden]
            void njeeu.udsqy(njeeu stateMachine)
            {
                this.builder.lfbka(stateMachine);
            }
        }
        /// <summary>
        /// This state machine waits for an incoming data connection on passiveListener, bounded by
        /// the token cancellationToken. Whatever the outcome, ReleasePassiveListener(false) runs
        /// once the attempt finishes.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct GetDataSocketStateMachine : njeeu
        {
            public int state;
            public zdtqd<System.Net.Sockets.Socket> builder;
            public FtpSessionHandler owner;
            public CancellationToken cancellationToken;
            private Task<System.Net.Sockets.Socket> connectionTask;
            private System.Net.Sockets.Socket socket;
            private blnua<System.Net.Sockets.Socket> pendingAwaiter;
            void njeeu.xzibe()
            {
                int state = this.state;
                FtpSessionHandler session = this.owner;
                System.Net.Sockets.Socket result;
                try
                {
                    try
                    {
                        if (state != 0)
                        {
                            // The accept is started only on the first run. On resume,
                            // connectionTask and socket are read back from the fields.
                            this.connectionTask = udsnu.dgntk(session.passiveListener);
                            this.socket = null;
                        }
                        try
                        {
                            blnua<System.Net.Sockets.Socket> awaiter;
                            if (state != 0)
                            {
                                // ukqfe.mojpf ties the accept to cancellationToken, so the wait
                                // can end on cancellation even while the accept itself is still
                                // outstanding.
                                awaiter = xheww.jfhgr<System.Net.Sockets.Socket>(ukqfe.mojpf<System.Net.Sockets.Socket>(this.connectionTask, this.cancellationToken), false).dgasj();
                                if (!awaiter.izdip)
                                {
                                    // The local state is set along with the field so that the
                                    // finally block sees 0 and skips cleanup during a suspension.
                                    // Example: on suspension state is 0 and nothing is released;
                                    // on resume state is -1, so the listener is released after the
                                    // result is read.
                                    state = 0;
                                    this.state = 0;
                                    this.pendingAwaiter = awaiter;
                                    this.builder.qbskn<blnua<System.Net.Sockets.Socket>, FtpSessionHandler.GetDataSocketStateMachine>(ref awaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                awaiter = this.pendingAwaiter;
                                this.pendingAwaiter = default(blnua<System.Net.Sockets.Socket>);
                                state = -1;
                                this.state = -1;
                            }
                            // nocsi rethrows if the accept failed or the wait was cancelled.
                            // socket then stays null, and the finally block attaches the
                            // late-socket continuation.
                            this.socket = awaiter.nocsi();
                        }
                        finally
                        {
                            // If no socket was obtained, a continuation attached to the accept task
                            // handles a socket that arrives late, via CloseCompletedSocket, so it
                            // does not leak.
                            if (state < 0)
                            {
                                session.ReleasePassiveListener(false);
                                if (this.socket == null)
                                {
                                    xheww.gzfui(xheww.pacie<System.Net.Sockets.Socket, object>(this.connectionTask, new Func<Task<System.Net.Sockets.Socket>, object>(FtpSessionHandler.CloseCompletedSocket)));
                                }
                            }
                        }
                        // NoDelay turns off Nagle's algorithm on the accepted data socket, so
                        // small writes are sent without waiting to be merged.
                        this.socket.NoDelay = true;
                        result = this.socket;
                    }
                    catch (System.Exception ex)
                    {
                        // Only TaskCanceledException counts as cancellation here; any other
                        // exception, including other cancellation types, goes through LogFailure.
                        // In both cases the result is null, so a failed accept yields a null
                        // socket rather than a faulted task.
                        if (ex is TaskCanceledException)
                        {
                            session.LogDebug("Attempt to establish data connection was canceled.");
                        }
                        else
                        {
                            session.LogFailure("Cannot accept data connection due to: {0}", ex, true);
                        }
                        result = null;
                    }
                }
                catch (System.Exception exception)
                {
                    // Everything earlier sits inside the inner try, so only an exception from the
                    // logging calls in the inner catch reaches this point.
                    this.state = -2;
                    this.builder.gtxnv(exception);
                    return;
                }
                this.state = -2;
                this.builder.pysru(result);
            }
            [DebuggerHidden]
            void njeeu.udsqy(njeeu stateMachine)
            {
                this.builder.ocyib(stateMachine);
            }
        }
        /// <summary>
        /// This state machine discards the data connection in dataConnectTask. If establishing it
        /// is still under way, it cancels dataCancellation; if a connection was already made, it
        /// closes it. Errors are swallowed, and ReleasePassiveListener(immediate) always runs at
        /// the end.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct DiscardPendingDataConnectionStateMachine : njeeu
        {
            public int state;
            public kvihs builder;
            public FtpSessionHandler owner;
            public bool immediate;
            private blnua<FtpSessionHandler.DataConnectionResult> pendingConnection;
            private egtua pendingAwaiter;
            void njeeu.xzibe()
            {
                int state = this.state;
                FtpSessionHandler session = this.owner;
                try
                {
                    try
                    {
                        // States 0 and 1 are the two resume points. On the first run (-1) the
                        // pending task is read from dataConnectTask.
                        Task<FtpSessionHandler.DataConnectionResult> task = null;
                        bool pending = true;
                        if (state != 0 && state != 1)
                        {
                            task = session.dataConnectTask;
                            // With nothing pending, the waits are skipped, but the finally block
                            // still calls ReleasePassiveListener.
                            if (task == null)
                            {
                                pending = false;
                            }
                            else
                            {
                                // The field is cleared only when immediate is false.
                                if (!this.immediate)
                                {
                                    session.dataConnectTask = null;
                                }
                                // A completed attempt is only logged. An attempt still under way
                                // is cancelled through dataCancellation and then awaited below.
                                // Errors from logging or from Cancel, for example a callback
                                // registered on the token that throws, are discarded so the wait
                                // still happens.
                                try
                                {
                                    if (task.IsCompleted)
                                    {
                                        session.LogDebug("Discarding data connection.");
                                    }
                                    else
                                    {
                                        session.LogDebug("Cancelling attempt to establish data connection.");
                                        session.dataCancellation.Cancel();
                                    }
                                }
                                catch (System.Exception)
                                {
                                }
                            }
                        }
                        if (pending)
                        {
                            try
                            {
                                egtua closeAwaiter;
                                if (state != 1)
                                {
                                    blnua<FtpSessionHandler.DataConnectionResult> awaiter;
                                    if (state == 0)
                                    {
                                        awaiter = this.pendingConnection;
                                        this.pendingConnection = default(blnua<FtpSessionHandler.DataConnectionResult>);
                                        state = -1;
                                        this.state = -1;
                                    }
                                    else
                                    {
                                        // The task itself is awaited with no time limit, relying
                                        // on the cancellation above to end an attempt still under
                                        // way.
                                        awaiter = xheww.jfhgr<FtpSessionHandler.DataConnectionResult>(task, false).dgasj();
                                        if (!awaiter.izdip)
                                        {
                                            state = 0;
                                            this.state = 0;
                                            this.pendingConnection = awaiter;
                                            this.builder.bjqro<blnua<FtpSessionHandler.DataConnectionResult>, FtpSessionHandler.DiscardPendingDataConnectionStateMachine>(ref awaiter, ref this);
                                            return;
                                        }
                                    }
                                    // nocsi rethrows if the attempt faulted. That exception lands
                                    // in the empty catch below and is dropped.
                                    FtpSessionHandler.DataConnectionResult result = awaiter.nocsi();
                                    // An Error result carries no channel, so there is nothing to
                                    // close.
                                    if (result.Channel != null)
                                    {
                                        // The established channel is closed through ssmiv, and a
                                        // failure is logged through LogDiscardCloseError, so a
                                        // close error never reaches the caller.
                                        closeAwaiter = xheww.dgvyf(FtpExtensions.CatchException(result.Channel.ssmiv(), session.LogDiscardCloseError), false).digmv();
                                        if (!closeAwaiter.zleao)
                                        {
                                            state = 1;
                                            this.state = 1;
                                            this.pendingAwaiter = closeAwaiter;
                                            this.builder.bjqro<egtua, FtpSessionHandler.DiscardPendingDataConnectionStateMachine>(ref closeAwaiter, ref this);
                                            return;
                                        }
                                        closeAwaiter.mflqe();
                                    }
                                }
                                else
                                {
                                    closeAwaiter = this.pendingAwaiter;
                                    this.pendingAwaiter = default(egtua);
                                    state = -1;
                                    this.state = -1;
                                    closeAwaiter.mflqe();
                                }
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                    finally
                    {
                        // The test state < 0 is false during a suspension, so the listener is
                        // released only once, when the machine runs to the end.
                        if (state < 0)
                        {
                            session.ReleasePassiveListener(this.immediate);
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    this.state = -2;
                    this.builder.ecaro(exception);
                    return;
                }
                this.state = -2;
                this.builder.cikrj();
            }
            [DebuggerHidden]
            void njeeu.udsqy(njeeu stateMachine)
            {
                this.builder.lfbka(stateMachine);
            }
        }
        /// <summary>
        /// Close sequence: cancel the session and wait for the main task (resume point 0), dispose
        /// timeouts and await myfrl(true) (1), await brlfk() (2), await yngoa(true) if a data
        /// connection is pending (3), await uysfj(true) if a transfer is pending (4), then dispose
        /// the three cancellation sources.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CloseSessionStateMachine : njeeu
        {
            public int state;
            public kvihs builder;
            public FtpSessionHandler owner;
            private egtua pendingAwaiter;
            void njeeu.xzibe()
            {
                int state = this.state;
                FtpSessionHandler session = this.owner;
                try
                {
                    // On the first run (state -1) the machine goes on only if the change to
                    // Closing is accepted. A second Dispose is refused and completes at once
                    // without repeating any step. On resume, state is 0 to 4 and the check is
                    // skipped.
                    if ((state >= 0 && state <= 4) || session.TrySetState(Rebex.Net.Servers.Ftp.FtpState.Closing))
                    {
                        // resumePoint is -1 on a fresh run, or else the await at which the machine
                        // suspended. Each block runs only when resumePoint is at most its own
                        // number. For example, resuming at 2 skips the cancel, the wait and myfrl,
                        // finishes the brlfk await, then goes on to the data connection and
                        // transfer checks.
                        int resumePoint = (state >= 0 && state <= 4) ? state : -1;
                        try
                        {
                            egtua awaiter;
                            if (resumePoint <= 0)
                            {
                                if (resumePoint < 0)
                                {
                                    session.LogDebug("Closing session.");
                                    // Cancelling the root source reaches controlCancellation and
                                    // dataCancellation too, before the wait for the main task
                                    // begins.
                                    session.sessionCancellation.Cancel();
                                    if (session.completionTask != null)
                                    {
                                        // The wait on completionTask is capped at settings.wbosq
                                        // by ukqfe.pnztg, and its errors, timeout included, go to
                                        // LogWaitError. A main task that never ends therefore
                                        // delays closing by at most that limit.
                                        awaiter = xheww.dgvyf(FtpExtensions.CatchException(ukqfe.pnztg(session.completionTask, session.settings.wbosq), session.LogWaitError), false).digmv();
                                        if (!awaiter.zleao)
                                        {
                                            state = 0;
                                            this.state = 0;
                                            this.pendingAwaiter = awaiter;
                                            this.builder.bjqro<egtua, FtpSessionHandler.CloseSessionStateMachine>(ref awaiter, ref this);
                                            return;
                                        }
                                        awaiter.mflqe();
                                    }
                                }
                                else
                                {
                                    awaiter = this.pendingAwaiter;
                                    this.pendingAwaiter = default(egtua);
                                    state = -1;
                                    this.state = -1;
                                    awaiter.mflqe();
                                }
                            }
                            if (resumePoint <= 1)
                            {
                                if (resumePoint <= 0)
                                {
                                    // timeouts is disposed only after the wait for the main task,
                                    // and before myfrl(true) runs.
                                    session.timeouts.Dispose();
                                    awaiter = xheww.dgvyf(session.myfrl(true), false).digmv();
                                    if (!awaiter.zleao)
                                    {
                                        state = 1;
                                        this.state = 1;
                                        this.pendingAwaiter = awaiter;
                                        this.builder.bjqro<egtua, FtpSessionHandler.CloseSessionStateMachine>(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = this.pendingAwaiter;
                                    this.pendingAwaiter = default(egtua);
                                    state = -1;
                                    this.state = -1;
                                }
                                awaiter.mflqe();
                            }
                            if (resumePoint <= 2)
                            {
                                if (resumePoint <= 1)
                                {
                                    awaiter = xheww.dgvyf(session.brlfk(), false).digmv();
                                    if (!awaiter.zleao)
                                    {
                                        state = 2;
                                        this.state = 2;
                                        this.pendingAwaiter = awaiter;
                                        this.builder.bjqro<egtua, FtpSessionHandler.CloseSessionStateMachine>(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = this.pendingAwaiter;
                                    this.pendingAwaiter = default(egtua);
                                    state = -1;
                                    this.state = -1;
                                }
                                awaiter.mflqe();
                            }
                            if (resumePoint <= 3)
                            {
                                if (resumePoint <= 2)
                                {
                                    // yngoa(true) runs only if a data connection task is still
                                    // recorded; otherwise the step is skipped without suspending.
                                    if (session.dataConnectTask != null)
                                    {
                                        awaiter = xheww.dgvyf(session.yngoa(true), false).digmv();
                                        if (!awaiter.zleao)
                                        {
                                            state = 3;
                                            this.state = 3;
                                            this.pendingAwaiter = awaiter;
                                            this.builder.bjqro<egtua, FtpSessionHandler.CloseSessionStateMachine>(ref awaiter, ref this);
                                            return;
                                        }
                                        awaiter.mflqe();
                                    }
                                }
                                else
                                {
                                    awaiter = this.pendingAwaiter;
                                    this.pendingAwaiter = default(egtua);
                                    state = -1;
                                    this.state = -1;
                                    awaiter.mflqe();
                                }
                            }
                            // Covers both the fresh path and resume point 3. It then checks
                            // transferTask; resume point 4 takes the else branch and only finishes
                            // the uysfj await.
                            if (resumePoint <= 3)
                            {
                                if (session.transferTask != null)
                                {
                                    awaiter = xheww.dgvyf(session.uysfj(true), false).digmv();
                                    if (!awaiter.zleao)
                                    {
                                        state = 4;
                                        this.state = 4;
                                        this.pendingAwaiter = awaiter;
                                        this.builder.bjqro<egtua, FtpSessionHandler.CloseSessionStateMachine>(ref awaiter, ref this);
                                        return;
                                    }
                                    awaiter.mflqe();
                                }
                            }
                            else
                            {
                                awaiter = this.pendingAwaiter;
                                this.pendingAwaiter = default(egtua);
                                state = -1;
                                this.state = -1;
                                awaiter.mflqe();
                            }
                            // The cancellation sources are disposed last, after every awaited step
                            // has finished.
                            session.sessionCancellation.Dispose();
                            session.controlCancellation.Dispose();
                            session.dataCancellation.Dispose();
                        }
                        finally
                        {
                            // Even if an earlier step threw, the session is marked Closed and the
                            // lastError exception is reported to listeners.
                            if (state < 0)
                            {
                                // The result of the change to Closed is not checked, and OnClosed
                                // receives whatever lastError holds at this point.
                                session.TrySetState(Rebex.Net.Servers.Ftp.FtpState.Closed);
                                session.LogDebug("Session closed.");
                                session.OnClosed(session.lastError);
                            }
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    // An exception from any step faults the close task; Dispose's continuation
                    // logs it through LogCloseFault.
                    this.state = -2;
                    this.builder.ecaro(exception);
                    return;
                }
                this.state = -2;
                this.builder.cikrj();
            }
            [DebuggerHidden]
            void njeeu.udsqy(njeeu stateMachine)
            {
                this.builder.lfbka(stateMachine);
            }
        }
        /// <summary>
        /// Closes the control connection; a failure is logged through LogControlCloseError and not
        /// rethrown.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CloseControlConnectionStateMachine : njeeu
        {
            public int state;
            public kvihs builder;
            public FtpSessionHandler owner;
            private egtua pendingAwaiter;
            void njeeu.xzibe()
            {
                int num = this.state;
                FtpSessionHandler session = this.owner;
                try
                {
                    egtua egtua;
                    egtua awaiter;
                    if (num != 0)
                    {
                        session.LogDebug("Closing control connection.");
                        // The "Closing control connection." message is written only on the first
                        // run, not on resume. CatchException keeps a failing ssmiv from faulting
                        // this machine.
                        egtua = xheww.dgvyf(FtpExtensions.CatchException(session.controlChannel.ssmiv(), session.LogControlCloseError), false).digmv();
                        if (!egtua.zleao)
                        {
                            awaiter = egtua;
                            // num and the state field are set together, and the saved awaiter
                            // resumes the machine in the else branch below.
                            this.state = num = 0;
                            this.pendingAwaiter = awaiter;
                            this.builder.bjqro<egtua, FtpSessionHandler.CloseControlConnectionStateMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        egtua = this.pendingAwaiter;
                        this.pendingAwaiter = default(egtua);
                        this.state = num = -1;
                    }
                    egtua.mflqe();
                }
                catch (System.Exception exception)
                {
                    this.state = -2;
                    this.builder.ecaro(exception);
                    return;
                }
                this.state = -2;
                this.builder.cikrj();
            }
            [DebuggerHidden]
            void njeeu.udsqy(njeeu stateMachine)
            {
                this.builder.lfbka(stateMachine);
            }
        }
        [StructLayout(LayoutKind.Auto)]
        private partial struct CloseCurrentDataConnectionStateMachine : njeeu
        {
            /// <summary>
            /// Follows the same state convention as the other machines: -1 running, 0 or above
            /// while suspended, -2 finished. The awaiter is kept in pendingAwaiter while suspended.
            /// </summary>
            public int state;
            public kvihs builder;
            public FtpSessionHandler owner;
            public bool immediate;
            private egtua pendingAwaiter;
        }
    }
}
