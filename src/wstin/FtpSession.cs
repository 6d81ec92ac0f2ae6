/*
 * Runs one FTP control connection. The constructor turns the SSL mode and settings into TLS use
 * and protection levels, and builds the channel, command reader, response writer and timeout
 * tracker around the accepted socket. It also links three cancellation sources, session to control
 * to data, so cancelling an outer one also cancels the inner ones. Start moves the state to
 * Starting and runs RunAsync in the background; Dispose closes the session in the background. The
 * session reports itself to the hosting server through IServerSession and as its own single
 * IChannelInfo. The FEAT, HELP, NOOP, QUIT, ABOR and unknown-command replies are built by
 * IAsyncStateMachine structs that resume when the awaited send finishes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;

namespace wstin
{
	internal partial class FtpSession : IServerSession, IDisposable, IChannelInfo, IOutgoingChannel
	{
		/// <summary>
		/// One reply buffer reused by the FEAT and HELP handlers; each clears it before adding
		/// lines, so no lines from an earlier reply are sent again.
		/// </summary>
		private readonly FtpReply outputMessage = new FtpReply();

		/// <summary>
		/// Builds the shared prepared replies once for all sessions. The data-connection results
		/// hand these back to the client unchanged.
		/// </summary>
		static FtpSession()
		{
			FtpReply cannotOpen = new FtpReply();
			cannotOpen.Add(CannotOpenDataReply);
			cannotOpenDataResponse = cannotOpen;
			FtpReply openTimedOut = new FtpReply();
			openTimedOut.Add(OpenDataTimedOutReply);
			openDataTimedOutResponse = openTimedOut;
			FtpReply secureTimedOut = new FtpReply();
			secureTimedOut.Add(SecureDataTimedOutReply);
			secureDataTimedOutResponse = secureTimedOut;
			FtpReply cannotSecure = new FtpReply();
			cannotSecure.Add(CannotSecureDataReply);
			cannotSecureDataResponse = cannotSecure;
			FtpReply resumptionRequired = new FtpReply();
			resumptionRequired.Add(ResumptionRequiredReply);
			resumptionRequiredResponse = resumptionRequired;
			// An aborted running transfer gets two lines: 426 for the transfer that was cut off,
			// then 226 for the ABOR command itself.
			FtpReply transferAborted = new FtpReply();
			transferAborted.Add("426 Transfer aborted.");
			transferAborted.Add("226 'ABOR' OK.");
			transferAbortedResponse = transferAborted;
		}

		public FtpSession(FtpModuleHost host, int sessionId, Socket socket, SslMode sslMode, Rebex.Security.Certificates.CertificateChain[] certificates, string welcomeMessage)
		{
			this.host = host;
			this.sessionId = sessionId;
			this.sslMode = sslMode;
			this.certificates = certificates;
			this.settings = host.Settings;
			this.welcomeMessage = welcomeMessage;
			this.acceptWindowsPaths = this.settings.AcceptWindowsPaths;
			this.sessionState = new FtpSessionState();
			this.log = new ObjectLogWriter(KnownTypeFilter.SessionType, sessionId, null);
			this.login = new LoginState();
			this.dataState = new DataConnectionState();
			this.startTime = DateTime.UtcNow;
			this.currentDirectory = "/";
			// The data source is linked to the control source, and the control source to the
			// session source. Cancelling the session therefore also cancels control and data work,
			// while cancelling the data source stops only data work.
			this.sessionCancellation = new CancellationTokenSource();
			this.controlCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.sessionCancellation.Token);
			this.dataCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.controlCancellation.Token);
			// The tracker gets the idle limit for the session and a separate idle limit for data
			// transfers. It reports through OnTimeout, and reports its own failures through
			// OnTimerError.
			this.timeouts = new TimeoutTracker(this.OnTimeout, this.settings.FtpMaxIdleMilliseconds, this.settings.FtpDataTransferMaxIdleMilliseconds, this.OnTimerError);
			bool useTls = false;
			// None disables TLS on both connections. Implicit requires a protected control
			// connection and turns TLS on. Explicit takes both levels from settings and turns TLS
			// on unless control protection is Disabled. Any other mode leaves the protection
			// fields at their defaults and TLS off.
			switch (this.sslMode)
			{
			case SslMode.None:
				this.controlProtection = FtpProtection.Disabled;
				this.dataProtection = FtpProtection.Disabled;
				break;
			case SslMode.Implicit:
				this.controlProtection = FtpProtection.Required;
				this.dataProtection = this.settings.FtpDataProtection;
				useTls = true;
				break;
			case SslMode.Explicit:
				this.controlProtection = this.settings.FtpControlProtection;
				this.dataProtection = this.settings.FtpDataProtection;
				useTls = this.controlProtection != FtpProtection.Disabled;
				break;
			}
			if (useTls)
			{
				this.tlsParameters = this.settings.TlsParameters;
				// Clone is called on the configured parameters before the per-session changes
				// below. When none are configured, a new default TlsParameters is used.
				this.tlsParameters = (this.tlsParameters == null) ? new TlsParameters() : this.tlsParameters.Clone();
				// The session always acts as the TLS server, and SessionCacheSize is set to 0.
				this.tlsParameters.Entity = TlsConnectionEnd.Server;
				this.tlsParameters.SessionCacheSize = 0;
				this.tlsParameters.wjhzf = true;
				// Ticket settings are set only when the configured version is TLS 1.3 or higher.
				if (this.tlsParameters.Version >= TlsVersion.TLS13)
				{
					this.tlsParameters.TicketSettings = new SessionTicketSettings(100, 50, 3600);
				}
			}
			// The channel receives the control token, so cancelling the control or session source
			// cancels its operations.
			this.controlChannel = new FtpChannel(socket, useTls, false, this.settings, this.tlsParameters, this.timeouts, this.log, this.controlCancellation.Token);
			this.commandReader = new CommandReader(this.controlChannel, this.settings.FtpEncoding, this.settings.FtpHidePassword);
			this.responseWriter = new ResponseWriter(this.controlChannel, this.settings.FtpEncoding);
			// ClientName has the form "FTP(" followed by the control connection's remote endpoint
			// and ")".
			this.ClientName = StringUtil.Format("FTP({0})", this.controlChannel.RemoteEndPoint);
		}

		/// <summary>
		/// Stores the server session in serverSession and also exposes it through the Session
		/// property.
		/// </summary>
		internal void BindSession(ServerSession session)
		{
			this.serverSession = session;
			this.Session = session;
		}

		/// <summary>
		/// Gets the data token first, so a source cancelled by an earlier abort is replaced before
		/// the connection starts. Passive mode accepts on the passive listener and ignores
		/// endPoint; active mode connects to endPoint. Any other mode throws.
		/// </summary>
		private Task<DataConnectionResult> StartDataConnection(DataConnectionMode connectType, bool protect, IPEndPoint endPoint = null)
		{
			CancellationToken token = this.GetDataCancellationToken();
			if (connectType == DataConnectionMode.Passive)
			{
				return this.EstablishPassiveConnectionAsync(protect, token);
			}
			if (connectType == DataConnectionMode.Active)
			{
				return this.EstablishActiveConnectionAsync(endPoint, protect, token);
			}
			throw CreateSessionException("Unexpected connect type.");
		}

		/// <summary>
		/// True for the failure types the session expects during normal work: session, file system,
		/// TLS, socket, timeout and cancellation errors.
		/// </summary>
		private bool IsExpectedFailure(Exception error)
		{
			return error is FtpSessionException || error is VirtualFileSystemException || error is TlsException || error is SocketException || error is TimeoutException || FtpExtensions.IsCancellation(error);
		}

		/// <summary>
		/// A cancelled CancellationTokenSource can't be reset. Once the data source has been
		/// cancelled, for example by ABOR, it is disposed and replaced by a new source linked to
		/// the control token, so the next data connection doesn't start out cancelled.
		/// </summary>
		private CancellationToken GetDataCancellationToken()
		{
			if (this.dataCancellation.IsCancellationRequested)
			{
				this.dataCancellation.Dispose();
				this.dataCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.controlCancellation.Token);
			}
			return this.dataCancellation.Token;
		}

		/// <summary>
		/// Clears the REST offset and ends the transfer timing, so the data timeout stops and the
		/// idle timeout applies again.
		/// </summary>
		private void ClearRestartAndTiming()
		{
			this.dataState.RestartOffset = 0L;
			this.timeouts.EndTransfer();
		}

		/// <summary>
		/// Formats the message with StringUtil.Format and passes false as the second constructor
		/// argument.
		/// </summary>
		private static FtpSessionException CreateSessionException(string format, params object[] args)
		{
			return new FtpSessionException(StringUtil.Format(format, args), false);
		}

		/// <summary>
		/// Picks the log form from the failure. When reportTimeout is set and the error is a data
		/// timeout, it logs "&lt;operation&gt; Timed out." at debug level. A cancellation logs
		/// "&lt;operation&gt; Canceled." at debug level. Any other error is logged at the given
		/// level with details. For example, ("Unable to send response.", cancellation) logs "Unable
		/// to send response. Canceled."
		/// </summary>
		private void LogOperationFailure(Exception error, string operation, LogLevel level = LogLevel.Info, bool reportTimeout = false)
		{
			// The timeout check comes first, so a timed-out transfer that shows up as a
			// cancellation is still logged as timed out.
			if (reportTimeout && IsDataTimeout(error))
			{
				this.LogDebug(operation + " Timed out.");
				return;
			}
			if (FtpExtensions.IsCancellation(error))
			{
				this.LogDebug(operation + " Canceled.");
				return;
			}
			this.LogException(level, operation + " Failed: {0}", error, true);
		}

		public void Start()
		{
			// The move to Starting fails if the session was already started or is closing. The
			// exception message tells those two cases apart.
			if (!this.TrySetState(FtpState.Starting))
			{
				if (this.sessionState.IsClosingOrClosed)
				{
					throw new InvalidOperationException("Session was already closed.");
				}
				throw new InvalidOperationException("Session was already started.");
			}
			else
			{
				// completionTask is set before RunAsync starts, so callers can observe completion
				// right after Start returns.
				TaskCompletionSource<object> taskCompletionSource = new TaskCompletionSource<object>();
				this.completionTask = taskCompletionSource.Task;
				TaskHelper.Forget(this.RunAsync(taskCompletionSource));
			}
		}

		/// <summary>
		/// Returns at once. The close, which is immediate, runs in the background through
		/// TaskHelper.Forget.
		/// </summary>
		public void Dispose()
		{
			TaskHelper.Forget(this.CloseSessionAsync(true));
		}

		private bool TrySetState(FtpState state)
		{
			return this.sessionState.TrySetState(state);
		}

		public int Id
		{
			get
			{
				return this.sessionId;
			}
		}

		/// <summary>
		/// Holds whatever object the host binds to the session. BindSession sets it to the server
		/// session.
		/// </summary>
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

		object IServerSession.User
		{
			get
			{
				return this.login.User;
			}
		}

		public EndPoint LocalEndPoint
		{
			get
			{
				return this.controlChannel.LocalEndPoint;
			}
		}

		public EndPoint RemoteEndPoint
		{
			get
			{
				return this.controlChannel.RemoteEndPoint;
			}
		}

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
				return this.log.InnerWriter;
			}
			set
			{
				this.log.InnerWriter = value;
			}
		}

		ServerSessionState IServerSession.State
		{
			get
			{
				return FtpExtensions.GetServerState(this.sessionState);
			}
		}

		DateTime IServerSession.StartTime
		{
			get
			{
				return this.startTime;
			}
		}

		DateTime IServerSession.LastActivity
		{
			get
			{
				return this.timeouts.LastActivity;
			}
		}

		/// <summary>
		/// The session is its own and only channel. Its byte counts are those of the control
		/// channel.
		/// </summary>
		IChannelInfo[] IServerSession.GetChannels()
		{
			return new IChannelInfo[]
			{
				this
			};
		}

		void IServerSession.Close()
		{
			this.Dispose();
		}

		/// <summary>
		/// Raised once, when the session has closed. The argument holds the unexpected error that
		/// ended the session, or null.
		/// </summary>
		public event EventHandler<ValueEventArgs<Exception>> Closed;

		/// <summary>
		/// The handler is copied to a local first, so a subscriber removed between the null check
		/// and the call can't cause a null call.
		/// </summary>
		private void OnClosed(Exception error)
		{
			EventHandler<ValueEventArgs<Exception>> eventHandler = this.Closed;
			if (eventHandler == null)
			{
				return;
			}
			eventHandler(this, new ValueEventArgs<Exception>(error));
		}

		string IChannelInfo.Name
		{
			get
			{
				return "FTP";
			}
		}

		DateTime IChannelInfo.StartTime
		{
			get
			{
				return this.startTime;
			}
		}

		long IChannelInfo.BytesReceived
		{
			get
			{
				return this.controlChannel.BytesReceived;
			}
		}

		long IChannelInfo.BytesSent
		{
			get
			{
				return this.controlChannel.BytesSent;
			}
		}

		ISubsystem IChannelInfo.Subsystem
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// True only while the state is exactly Closing.
		/// </summary>
		bool IOutgoingChannel.IsClosing
		{
			get
			{
				return this.sessionState.State == FtpState.Closing;
			}
		}

		int IOutgoingChannel.Id
		{
			get
			{
				return this.sessionId;
			}
		}

		/// <summary>
		/// None of the data members of IOutgoingChannel is supported; only IsClosing and Id can be
		/// used.
		/// </summary>
		int IOutgoingChannel.Send(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		int IOutgoingChannel.SendData(int timeout, byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		void IOutgoingChannel.AdjustWindow()
		{
			throw new NotSupportedException();
		}

		void IOutgoingChannel.Close(int? value)
		{
			throw new NotSupportedException();
		}

		void IOutgoingChannel.SendEof()
		{
			throw new NotSupportedException();
		}

		internal void LogDebug(string message)
		{
			FtpExtensions.LogDebug(this.log, message);
		}

		internal void LogDebug(string format, object arg0)
		{
			FtpExtensions.LogDebug(this.log, format, arg0);
		}

		internal void LogDebug(string format, object arg0, object arg1)
		{
			FtpExtensions.LogDebug(this.log, format, arg0, arg1);
		}

		internal void LogInfo(string message)
		{
			FtpExtensions.LogInfo(this.log, message);
		}

		internal void LogInfo(string format, object arg0)
		{
			FtpExtensions.LogInfo(this.log, format, arg0);
		}

		internal void LogInfo(string format, object arg0, object arg1)
		{
			FtpExtensions.LogInfo(this.log, format, arg0, arg1);
		}

		/// <summary>
		/// Failures are always logged at Info level.
		/// </summary>
		internal void LogFailure(string message, Exception error, bool detailed = true)
		{
			this.LogException(LogLevel.Info, message, error, detailed);
		}

		internal void LogError(string message)
		{
			FtpExtensions.LogError(this.log, message);
		}

		internal void LogError(string format, object arg0)
		{
			FtpExtensions.LogError(this.log, format, arg0);
		}

		internal void LogException(LogLevel level, string message, Exception error, bool detailed = true)
		{
			FtpExtensions.LogException(this.log, level, message, error, detailed);
		}

		/// <summary>
		/// Passed to the TimeoutTracker in the constructor, so errors raised by its timer are
		/// logged like any other failure.
		/// </summary>
		private void OnTimerError(string message, Exception error)
		{
			this.LogFailure(message, error, true);
		}

		/// <summary>
		/// Produces the FEAT reply. state is -1 while running, 0 while waiting for the send to
		/// finish, and -2 when finished, after which the builder holds the result or the exception.
		/// </summary>
		private struct FeatStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				int state = this.state;
				FtpSession session = this.session;
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					// Any state other than 0 means a first entry, so the reply is built and sent.
					// State 0 means MoveNext was called again after the pending send finished.
					if (state != 0)
					{
						session.outputMessage.Clear();
						session.outputMessage.Add("211-Supported extensions:");
						session.outputMessage.Add(" AUTH TLS;SSL;");
						session.outputMessage.Add(" CDUP");
						session.outputMessage.Add(" CLNT");
						session.outputMessage.Add(" CSID");
						session.outputMessage.Add(" EPSV");
						session.outputMessage.Add(" EPRT");
						session.outputMessage.Add(" MDTM");
						session.outputMessage.Add(" MFMT");
						// The MLST line lists the facts the client currently requests, taken from
						// dataState.RequestedFacts.
						session.outputMessage.AddFormat(" MLST {0}", MlstFacts.FormatFacts(session.dataState.RequestedFacts));
						session.outputMessage.Add(" PASV");
						session.outputMessage.Add(" PBSZ");
						session.outputMessage.Add(" PORT");
						session.outputMessage.Add(" PROT C;P;");
						session.outputMessage.Add(" REST STREAM");
						session.outputMessage.Add(" SIZE");
						session.outputMessage.Add(" TVFS");
						session.outputMessage.Add(" UTF8");
						session.outputMessage.Add("211 End.");
						awaiter = session.SendResponseAsync(session.outputMessage).ConfigureAwait(false).GetAwaiter();
						// If the send is still running, the awaiter is saved and MoveNext returns;
						// the builder calls MoveNext again with state 0 once the send finishes.
						if (!awaiter.IsCompleted)
						{
							this.state = 0;
							this.pendingAwaiter = awaiter;
							this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						this.state = -1;
					}
					// GetResult rethrows a failed send, for example the ResponseNotSent session
					// exception, which the catch passes to the builder.
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					this.state = -2;
					this.builder.SetException(ex);
					return;
				}
				this.state = -2;
				this.builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.builder.SetStateMachine(stateMachine);
			}

			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
		}

		/// <summary>
		/// Sends "500 Command '&lt;command&gt;' not understood." for the stored command text, using
		/// the same single wait as the FEAT handler.
		/// </summary>
		private struct UnknownCommandStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				int state = this.state;
				FtpSession session = this.session;
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					if (state != 0)
					{
						awaiter = session.SendReplyAsync("500 Command '{0}' not understood.", this.command).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							this.state = 0;
							this.pendingAwaiter = awaiter;
							this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						this.state = -1;
					}
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					this.state = -2;
					this.builder.SetException(ex);
					return;
				}
				this.state = -2;
				this.builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.builder.SetStateMachine(stateMachine);
			}

			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			public string command;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
		}

		/// <summary>
		/// Replies 200 to NOOP.
		/// </summary>
		private struct NoopStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				int state = this.state;
				FtpSession session = this.session;
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					if (state != 0)
					{
						awaiter = session.SendResponseAsync("200 NOOP OK.").ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							this.state = 0;
							this.pendingAwaiter = awaiter;
							this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						this.state = -1;
					}
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					this.state = -2;
					this.builder.SetException(ex);
					return;
				}
				this.state = -2;
				this.builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.builder.SetStateMachine(stateMachine);
			}

			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
		}

		/// <summary>
		/// Handles QUIT. State 0 means it is waiting for a running transfer to complete, and state
		/// 1 means it is waiting for the 221 reply to be sent.
		/// </summary>
		private struct QuitStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				int state = this.state;
				FtpSession session = this.session;
				try
				{
					if (state == 1)
					{
						ConfiguredTaskAwaitable.ConfiguredTaskAwaiter resumed = this.pendingAwaiter;
						this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						this.state = -1;
						// Resumes after the 221 send; GetResult rethrows a send failure.
						resumed.GetResult();
					}
					else
					{
						bool proceed = true;
						if (state == 0)
						{
							ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter resumedCheck = this.pendingCheck;
							this.pendingCheck = default(ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter);
							this.state = -1;
							proceed = resumedCheck.GetResult();
						}
						else if (session.dataState.TransferTask != null)
						{
							// A running transfer is completed first, which sends its own 226 or
							// 426 reply before the 221.
							ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter checkAwaiter = session.CompleteTransferAsync().ConfigureAwait(false).GetAwaiter();
							if (!checkAwaiter.IsCompleted)
							{
								this.state = 0;
								this.pendingCheck = checkAwaiter;
								this.builder.AwaitUnsafeOnCompleted(ref checkAwaiter, ref this);
								return;
							}
							proceed = checkAwaiter.GetResult();
						}
						// proceed is false only when the final transfer reply could not be sent.
						// The 221 reply is then skipped, because the control connection is no
						// longer usable for replies.
						if (proceed)
						{
							ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = session.SendResponseAsync("221 Closing session.").ConfigureAwait(false).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								this.state = 1;
								this.pendingAwaiter = awaiter;
								this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							awaiter.GetResult();
						}
					}
				}
				catch (Exception ex)
				{
					this.state = -2;
					this.builder.SetException(ex);
					return;
				}
				this.state = -2;
				this.builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.builder.SetStateMachine(stateMachine);
			}

			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			private ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter pendingCheck;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
		}

		/// <summary>
		/// Handles ABOR as a series of steps. States 0 to 5 mean the machine is waiting on that
		/// step, and state 6 means it is waiting on the final CloseDataChannelAsync.
		/// </summary>
		private struct AborStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				int state = this.state;
				FtpSession session = this.session;
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter closeAwaiter;
					if (state == 6)
					{
						closeAwaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						this.state = -1;
					}
					else
					{
						// A first entry clears any exception saved by an earlier run.
						if (state < 0 || state > 5)
						{
							this.caughtException = null;
						}
						try
						{
							int step;
							if (state >= 0 && state <= 5)
							{
								ConfiguredTaskAwaitable.ConfiguredTaskAwaiter resumed = this.pendingAwaiter;
								this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
								this.state = -1;
								resumed.GetResult();
								step = this.NextAbortStep(state);
							}
							else if (session.dataState.TransferTask != null || session.dataState.PendingConnection != null)
							{
								this.transferActive = (session.dataState.TransferTask != null);
								session.LogDebug("Aborting data connection.");
								step = 0;
							}
							else
							{
								// With neither a transfer nor a pending connection, the run starts
								// directly at step 5, "226 Nothing to abort.".
								step = 5;
							}
							// Steps run in order while step is 0 or more. The first step whose
							// awaiter isn't complete saves that step as the state and returns; on
							// resume, NextAbortStep picks the following step.
							while (step >= 0)
							{
								ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = this.StartAbortStep(session, step);
								if (!awaiter.IsCompleted)
								{
									this.state = step;
									this.pendingAwaiter = awaiter;
									this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
									return;
								}
								awaiter.GetResult();
								step = this.NextAbortStep(step);
							}
						}
						catch (Exception ex)
						{
							// A failing step stops the series. The error is held so the data
							// channel is still closed before it is rethrown.
							this.caughtException = ex;
						}
						// Always runs, after both success and failure. It closes the data channel,
						// clears the REST offset and ends transfer timing.
						closeAwaiter = session.CloseDataChannelAsync().ConfigureAwait(false).GetAwaiter();
						if (!closeAwaiter.IsCompleted)
						{
							this.state = 6;
							this.pendingAwaiter = closeAwaiter;
							this.builder.AwaitUnsafeOnCompleted(ref closeAwaiter, ref this);
							return;
						}
					}
					closeAwaiter.GetResult();
					Exception caught = this.caughtException;
					if (caught != null)
					{
						throw caught;
					}
					this.caughtException = null;
				}
				catch (Exception ex2)
				{
					this.state = -2;
					this.builder.SetException(ex2);
					return;
				}
				this.state = -2;
				this.builder.SetResult();
			}

			/// <summary>
			/// Step 0 discards the pending connection, step 1 cancels the transfer and waits for
			/// it, and step 2 closes the current data connection. Step 3 sends the 426/226 pair,
			/// step 4 sends "226 ABOR OK." and any higher step sends "226 Nothing to abort.".
			/// </summary>
			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter StartAbortStep(FtpSession session, int step)
			{
				switch (step)
				{
				case 0:
					return session.DiscardPendingDataConnectionAsync(false).ConfigureAwait(false).GetAwaiter();
				case 1:
					return session.AbortTransferAsync(false).ConfigureAwait(false).GetAwaiter();
				case 2:
					return session.CloseCurrentDataConnectionAsync(false).ConfigureAwait(false).GetAwaiter();
				case 3:
					return session.SendResponseAsync(FtpSession.transferAbortedResponse).ConfigureAwait(false).GetAwaiter();
				case 4:
					return session.SendResponseAsync("226 ABOR OK.").ConfigureAwait(false).GetAwaiter();
				default:
					return session.SendResponseAsync("226 Nothing to abort.").ConfigureAwait(false).GetAwaiter();
				}
			}

			/// <summary>
			/// Traced for an aborted transfer: 0, 1, 2, then 3 and end. Without a transfer: 0, 1,
			/// 2, then 4 and end. From step 5 the series ends at once.
			/// </summary>
			private int NextAbortStep(int step)
			{
				switch (step)
				{
				case 0:
					return 1;
				case 1:
					return 2;
				case 2:
					return this.transferActive ? 3 : 4;
				default:
					return -1;
				}
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.builder.SetStateMachine(stateMachine);
			}

			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			private Exception caughtException;

			private bool transferActive;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
		}

		/// <summary>
		/// Handles HELP. With no argument it lists every command in FtpCommandTable with its help
		/// text. With an argument it describes that one command, or replies 502 for an unknown one.
		/// </summary>
		private struct HelpStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				int state = this.state;
				FtpSession session = this.session;
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
					if (state != 0)
					{
						session.outputMessage.Clear();
						if (string.IsNullOrEmpty(this.argument))
						{
							session.outputMessage.Add("214-Supported commands:");
							// Each entry is written as " VERB - text", with the verb padded to
							// four characters; "CWD" becomes " CWD  - ...".
							Dictionary<string, FtpCommandDefinition>.Enumerator enumerator = FtpCommandTable.Commands.GetEnumerator();
							try
							{
								while (enumerator.MoveNext())
								{
									KeyValuePair<string, FtpCommandDefinition> keyValuePair = enumerator.Current;
									session.outputMessage.Add(StringUtil.Format(" {0} - {1}", keyValuePair.Key.PadRight(4), keyValuePair.Value.HelpText));
								}
							}
							finally
							{
								// The enumerator is disposed when state is below zero, which is
								// the case on every pass that builds the list.
								if (state < 0)
								{
									enumerator.Dispose();
								}
							}
							session.outputMessage.Add("214 End.");
						}
						else
						{
							// The argument is trimmed before parsing, so " size " is looked up as
							// SIZE.
							FtpCommand command = new FtpCommand(this.argument.Trim(), false);
							if (!command.IsUnknown)
							{
								session.outputMessage.AddFormat("214 '{0}' - {1}", command.Verb, command.HelpText);
							}
							else
							{
								session.outputMessage.AddFormat("502 Command '{0}' not implemented.", command.Verb);
							}
						}
						awaiter = session.SendResponseAsync(session.outputMessage).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							this.state = 0;
							this.pendingAwaiter = awaiter;
							this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = this.pendingAwaiter;
						this.pendingAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						this.state = -1;
					}
					awaiter.GetResult();
				}
				catch (Exception ex)
				{
					this.state = -2;
					this.builder.SetException(ex);
					return;
				}
				this.state = -2;
				this.builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.builder.SetStateMachine(stateMachine);
			}

			public int state;

			public AsyncTaskMethodBuilder builder;

			public FtpSession session;

			public string argument;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter pendingAwaiter;
		}
	}
}
