/*
 * Holds the per-session state of an FTP server session: the control channel, TLS policy, login,
 * file system, transfer settings, the passive listener and data-connection tasks, plus helpers
 * that command handling uses. Timeouts set a flag and cancel either the data or the control token
 * source, and IsDataTimeout and IsIdleTimeout later tell such a timeout apart from a session-wide
 * cancellation. Directory listings, files and the passive listener are closed through small
 * closure objects passed to error-handling runners, so cleanup failures are logged or ignored
 * instead of thrown. The data-connection task is kept in a field so the opening transfer reply can
 * report whether the channel is already open.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;

namespace obdevio
{
	internal partial class FtpSessionHandler : hjjmp, IDisposable, hetrp, IOutgoingChannel
	{
		public bool IsLoggedIn
		{
			get
			{
				// Login state is derived only from whether a user has been assigned; there is no
				// separate flag to keep in sync.
				return this.user != null;
			}
		}

		public bool IsControlSecure
		{
			get
			{
				return this.controlChannel.ntpep;
			}
		}

		private bool TlsRequired
		{
			get
			{
				// Example: Explicit with Require gives true, while Explicit with Disallow or any
				// other ssl mode gives false.
				return this.sslMode == SslMode.Explicit && this.tlsMode == FtpTlsMode.Require;
			}
		}

		private bool TlsUnavailable
		{
			get
			{
				// This is not the negation of TlsRequired. Explicit mode with a tls mode other
				// than Require or Disallow makes both properties false, which leaves TLS optional.
				return this.sslMode != SslMode.Explicit || this.tlsMode == FtpTlsMode.Disallow;
			}
		}

		/// <summary>
		/// Returns true as soon as any entry other than "." or ".." appears. Any exception while
		/// listing gives false, so an unreadable path counts as empty. A listing that was opened is
		/// closed in finally, even on the early return, and a failure while closing is swallowed so
		/// it cannot replace the result.
		/// </summary>
		private bool HasDirectoryEntries(string path)
		{
			edmfs listing = null;
			bool result;
			try
			{
				listing = this.fileSystem.mvllg(path, null);
				kbagv entry = listing.emufk();
				// The loop ends when emufk returns null.
				while (entry != null)
				{
					if (entry.azmtj != "." && entry.azmtj != "..")
					{
						return true;
					}
					entry = listing.emufk();
				}
				result = false;
			}
			catch
			{
				result = false;
			}
			finally
			{
				if (listing != null)
				{
					try
					{
						listing.olqvx(true);
					}
					catch
					{
					}
				}
			}
			return result;
		}

		internal CertificateChain ControlCertificate
		{
			get
			{
				return this.controlChannel.ujwpm;
			}
		}

		private ArraySegment<byte> GetBuffer(int size)
		{
			// The buffer only grows. Example: after a 65536-byte request, a 4096-byte request
			// returns the same 65536-byte segment, so callers get at least size bytes, not exactly
			// size. A default segment has Count 0, so the first call always allocates.
			if (this.buffer.Count < size)
			{
				this.buffer = new ArraySegment<byte>(new byte[size]);
			}
			return this.buffer;
		}

		private cvrzp GetReplyBuilder()
		{
			// One builder instance is shared by every caller, so a reply should be finished before
			// the next call to this method hands it out again.
			if (this.replyBuilder == null)
			{
				this.replyBuilder = new cvrzp();
			}
			else
			{
				this.replyBuilder.odrft();
			}
			return this.replyBuilder;
		}

		private void OnTimeout(xrrbk kind)
		{
			// While sessionState.cllcu is true, timeouts are ignored, and neither the flags nor
			// the token sources change.
			if (!this.sessionState.cllcu)
			{
				// Only the vaufu kind is treated as a data timeout. Every other kind cancels the
				// control token.
				if (kind == xrrbk.vaufu)
				{
					this.dataTimedOut = true;
					this.LogInfo("Data connection timed out.");
					this.dataCancellation.Cancel();
				}
				else
				{
					this.controlTimedOut = true;
					this.LogInfo("Control connection timed out.");
					this.controlCancellation.Cancel();
				}
			}
		}

		private bool IsDataTimeout()
		{
			// The flag alone is not enough. If the session token was also cancelled, the stop is
			// attributed to the session ending rather than to a timeout.
			return this.dataTimedOut && !this.sessionCancellation.IsCancellationRequested;
		}

		private bool IsIdleTimeout()
		{
			return this.controlTimedOut && !this.sessionCancellation.IsCancellationRequested;
		}

		private void CloseDirectory(edmfs directory, bool completed)
		{
			// The closure carries the directory, the completed flag and the session into the
			// delegates given to RunWithErrorHandler. When directory is null, nothing runs.
			FtpSessionHandler.DirectoryCloser closure = new FtpSessionHandler.DirectoryCloser();
			closure.directory = directory;
			closure.completed = completed;
			closure.session = this;
			if (closure.directory != null)
			{
				this.RunWithErrorHandler(closure.Close, closure.LogError);
			}
		}

		private void CloseFile(zgwxm file, bool completed)
		{
			// Same pattern as CloseDirectory, but for a file. A null file is skipped.
			FtpSessionHandler.FileCloser closure = new FtpSessionHandler.FileCloser();
			closure.file = file;
			closure.completed = completed;
			closure.session = this;
			if (closure.file != null)
			{
				this.RunWithErrorHandler(closure.Close, closure.LogError);
			}
		}

		private void ReleasePassiveListener(bool keepField = false)
		{
			FtpSessionHandler.ListenerCloser closure = new FtpSessionHandler.ListenerCloser();
			closure.listener = this.passiveListener;
			if (closure.listener != null)
			{
				// With keepField the field still points to the socket after closing, so later code
				// can tell a listener had been set up.
				if (!keepField)
				{
					this.passiveListener = null;
				}
				// Errors from closing the socket are dropped, so a release never throws.
				this.RunIgnoringErrors(closure.Close);
			}
		}

		private Task SendReplyAsync(string format, object arg0)
		{
			return this.btvqs(zwsqb.ilcsh(format, arg0));
		}

		private Task SendReplyAsync(string format, object arg0, object arg1)
		{
			return this.btvqs(zwsqb.ptruf(format, arg0, arg1));
		}

		private Task SendReplyAsync(string format, object arg0, object arg1, object arg2)
		{
			return this.btvqs(zwsqb.ajsfp(format, arg0, arg1, arg2));
		}

		private Task<bool> TrySendResponseAsync(string format, object arg0)
		{
			return this.kitxe(zwsqb.ilcsh(format, arg0));
		}

		private Task<bool> SendOpeningDataReplyAsync()
		{
			Task<bool> reply;
			// 125 is sent only when the connect task has already completed successfully with a
			// non-null channel. Otherwise, for example while the connection is pending or after it
			// failed, 150 announces that it is being opened.
			if (FtpExtensions.IsCompletedSuccessfully(this.dataConnectTask) && this.dataConnectTask.Result.Channel != null)
			{
				reply = this.TrySendResponseAsync("125 Data connection already open; starting '{0}' transfer.", FtpExtensions.ToTypeString(this.transferType));
			}
			else
			{
				reply = this.TrySendResponseAsync("150 Opening '{0}' data connection.", FtpExtensions.ToTypeString(this.transferType));
			}
			return reply;
		}

		private static object CloseCompletedSocket(Task<Socket> socketTask)
		{
			// A faulted or cancelled task has no socket, and reading Result on it would throw, so
			// only a completed task's socket is closed. The null return carries no value.
			if (!socketTask.IsFaulted && !socketTask.IsCanceled)
			{
				socketTask.Result.Close();
			}
			return null;
		}

		private Task<FtpSessionHandler.DataConnectionResult> StartDataConnection(coqri connectType, bool protect, IPEndPoint endPoint = null)
		{
			// The token is taken before dispatch, so whichever connect path runs is cancelled by
			// the data token source.
			CancellationToken token = this.GetDataCancellationToken();
			Task<FtpSessionHandler.DataConnectionResult> result;
			// mnoxa goes to qfwnb, and aypps goes to cybvq together with endPoint. Any other value
			// throws a session exception, and endPoint is ignored on the mnoxa path.
			if (connectType != coqri.mnoxa)
			{
				if (connectType != coqri.aypps)
				{
					throw this.CreateSessionException("Unexpected connect type.");
				}
				result = this.cybvq(endPoint, protect, token);
			}
			else
			{
				result = this.qfwnb(protect, token);
			}
			return result;
		}

		private cvrzp replyBuilder;

		internal const string ProtocolName = "FTP";

		private const int DefaultPort = 21;

		private const int DefaultImplicitTlsPort = 990;

		private const int SmallBufferSize = 4096;

		private const int LargeBufferSize = 65536;

		private static readonly cvrzp cannotOpenDataResponse;

		private static readonly cvrzp openDataTimedOutResponse;

		private static readonly cvrzp secureDataTimedOutResponse;

		private static readonly cvrzp cannotSecureDataResponse;

		private static readonly cvrzp resumptionRequiredResponse;

		private static readonly cvrzp resumptionFailedResponse;

		private static readonly cvrzp transferAbortedResponse;

		private const string ReadyReply = "220 Rebex FTP Server ready.";

		private const string CannotOpenDataReply = "425 Cannot open data connection.";

		private const string OpenDataTimedOutReply = "425 Attempt to open data connection timed out.";

		private const string SecureDataTimedOutReply = "425 Attempt to secure data connection timed out.";

		private const string CannotSecureDataReply = "425 Cannot secure data connection.";

		private const string ResumptionRequiredReply = "425 Cannot secure data connection - TLS session resumption required.";

		private const string ResumptionFailedReply = "425 Cannot secure data connection - TLS session resumption failed.";

		private const string CommandTooLongReply = "500 Command too long.";

		private const string InvalidArgumentReply = "501 Invalid argument.";

		private const string SendEpsvInsteadReply = "501 Command not allowed in the current state. Send 'EPSV' instead.";

		private const string ExpectedRntoReply = "503 'RNTO' command expected.";

		private const string ExpectedRnfrReply = "503 Must be preceded with successful 'RNFR' first.";

		private const string ExpectedAuthReply = "503 Send 'AUTH' first.";

		/// <summary>
		/// Both placeholders take the same argument. For example, "RETR" yields "Cannot process
		/// 'RETR' command after 'REST'. … Send 'RETR' again now."
		/// </summary>
		private const string CommandAfterRestReply = "503 Cannot process '{0}' command after 'REST'. Canceling 'REST' settings. Send '{0}' again now.";

		private const string NotLoggedInReply = "530 Not logged in.";

		private const string InternalErrorReply = "550 Internal server error.";

		private const string OperationTimedOutReply = "550 Operation timed out.";

		private static Action<Exception> ignoreErrorHandler;

		private readonly FtpModuleHost host;

		private readonly FileServerSettings settings;

		private readonly int sessionId;

		private readonly drofv controlChannel;

		private readonly CommandReader commandReader;

		private readonly zpfsw responseWriter;

		private readonly SslMode sslMode;

		private readonly FtpTlsMode tlsMode;

		private readonly CertificateChain[] certificates;

		private readonly ajcby log;

		private readonly string welcomeMessage;

		private readonly DateTime startTime;

		private readonly slavr timeouts;

		/// <summary>
		/// The session token source is fixed for the session's lifetime. The control and data
		/// sources are plain fields and can be replaced.
		/// </summary>
		private readonly CancellationTokenSource sessionCancellation;

		private CancellationTokenSource controlCancellation;

		private CancellationTokenSource dataCancellation;

		private Task completionTask;

		private ServerSession serverSession;

		private elzuf sessionState;

		private string clientName;

		private Exception lastError;

		private bool controlTimedOut;

		private bool dataTimedOut;

		/// <summary>
		/// After ReleasePassiveListener(true), this can still reference an already-closed socket.
		/// </summary>
		private Socket passiveListener;

		private drofv dataConnection;

		private Task<ebaga> transferTask;

		/// <summary>
		/// SendOpeningDataReplyAsync inspects this task to choose between the 125 and 150 replies.
		/// </summary>
		private Task<FtpSessionHandler.DataConnectionResult> dataConnectTask;

		private ArraySegment<byte> buffer;

		private string pendingPath;

		private ServerUser user;

		private aowlt userContext;

		private uxsfh fileSystem;

		private bsiec pathSemantics;

		private string currentDirectory;

		private bool featureEnabled;

		private uenck transferType;

		private ffaei transferSettings;

		private long restartOffset = 0L;

		private bool modeFlag;

		private jrjmf[] features;

		private object boundSession;

		private string tag;

		private EventHandler<vplae<Exception>> closedHandler;
	}
}
