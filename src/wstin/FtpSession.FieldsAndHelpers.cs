/*
 * Holds the per-connection state of an FTP server session together with the reply texts and small
 * helpers its command handlers share. Each command entry method fills a state machine struct with
 * the session, its argument where one is stored, and state -1, starts it through
 * AsyncTaskMethodBuilder and hands back the builder's Task, so the command logic runs inside that
 * state machine. The helpers resolve paths, lend out one reusable reply builder and one growable
 * byte buffer, and classify errors as data or idle timeouts. They also react to timer expiry by
 * cancelling the control or data token, and close files, directories and sockets without letting
 * close errors escape.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;

namespace wstin
{
	internal partial class FtpSession : IServerSession, IDisposable, IChannelInfo, IOutgoingChannel
	{
		private const string ReadyReply = "220 Rebex FTP Server ready.";

		/// <summary>
		/// The 425 replies down to ResumptionRequiredReply all report that a data connection could
		/// not be opened or secured, and they tell timeouts apart from other failures and from the
		/// case where TLS session resumption is required.
		/// </summary>
		private const string CannotOpenDataReply = "425 Cannot open data connection.";

		private const string OpenDataTimedOutReply = "425 Attempt to open data connection timed out.";

		private const string SecureDataTimedOutReply = "425 Attempt to secure data connection timed out.";

		private const string CannotSecureDataReply = "425 Cannot secure data connection.";

		private const string ResumptionRequiredReply = "425 Cannot secure data connection - TLS session resumption required.";

		private const string CommandTooLongReply = "500 Command too long.";

		private const string NotAllowedAfterEpsvAllReply = "500 Command not allowed after 'EPSV ALL'.";

		private const string PasvNotAllowedOnIpv6Reply = "500 'PASV' not allowed when using IPv6.";

		private const string InvalidArgumentReply = "501 Invalid argument.";

		private const string AuthDisabledReply = "502 'AUTH' command disabled.";

		private const string ExpectedRntoReply = "503 Expected 'RNTO' command.";

		private const string ExpectedRnfrReply = "503 Expected 'RNFR' before 'RNTO' command.";

		private const string ExpectedAuthReply = "503 Expected 'AUTH' command.";

		/// <summary>
		/// Formatted with the command name as its single argument, and the {0} appears twice, so
		/// both places show the same name.
		/// </summary>
		private const string CommandAfterRestReply = "503 Cannot process '{0}' command after 'REST'. Canceling 'REST' settings. Send '{0}' again now.";

		/// <summary>
		/// The three 530 texts differ only in what they ask the client to send next: nothing
		/// specific, PASS, or ACCT.
		/// </summary>
		private const string NotLoggedInReply = "530 Not logged in.";

		private const string PassExpectedReply = "530 Not logged in. 'PASS' command expected.";

		private const string AcctExpectedReply = "530 Not logged in. 'ACCT' command expected.";

		private const string InternalErrorReply = "550 Internal server error.";

		private const string InvalidPathReply = "550 Invalid path.";

		private const string OperationTimedOutReply = "550 Operation timed out.";

		private const string NoSuchFileReply = "550 No such file or directory.";

		/// <summary>
		/// These six replies are static readonly, so one set of objects is shared by every session
		/// and cannot be reassigned after type initialization.
		/// </summary>
		private static readonly FtpReply cannotOpenDataResponse;

		private static readonly FtpReply openDataTimedOutResponse;

		private static readonly FtpReply secureDataTimedOutResponse;

		private static readonly FtpReply cannotSecureDataResponse;

		private static readonly FtpReply resumptionRequiredResponse;

		private static readonly FtpReply transferAbortedResponse;

		internal const string ProtocolName = "FTP";

		/// <summary>
		/// Port 21 is the standard FTP control port, and 990 the usual port for FTP with implicit
		/// TLS.
		/// </summary>
		private const int DefaultPort = 21;

		private const int DefaultImplicitTlsPort = 990;

		private const int DefaultTimeout = 60000;

		private const int SmallBufferSize = 4096;

		private const int LargeBufferSize = 65536;

		/// <summary>
		/// Null until the first GetReplyBuilder call, which creates it. Every later call reuses the
		/// same instance.
		/// </summary>
		private FtpReply replyBuilder;

		private readonly FtpModuleHost host;

		private readonly FileServerSettings settings;

		private readonly int sessionId;

		private readonly FtpChannel controlChannel;

		private readonly CommandReader commandReader;

		private readonly ResponseWriter responseWriter;

		private readonly SslMode sslMode;

		private readonly FtpProtection controlProtection;

		private readonly FtpProtection dataProtection;

		private readonly CertificateChain[] certificates;

		private readonly TlsParameters tlsParameters;

		private readonly ObjectLogWriter log;

		private readonly string welcomeMessage;

		private readonly bool acceptWindowsPaths;

		private readonly DateTime startTime;

		/// <summary>
		/// Its IsDataTimedOut and IsIdleTimedOut flags feed IsDataTimeout and IsIdleTimeout.
		/// </summary>
		private readonly TimeoutTracker timeouts;

		private readonly LoginState login;

		/// <summary>
		/// SendOpeningDataReplyAsync reads PendingConnection and TransferType from here to pick and
		/// fill the 125 or 150 reply.
		/// </summary>
		private readonly DataConnectionState dataState;

		/// <summary>
		/// Once cancelled, IsDataTimeout and IsIdleTimeout return false for every
		/// error.
		/// </summary>
		private readonly CancellationTokenSource sessionCancellation;

		/// <summary>
		/// Cancelled by OnTimeout for any timeout whose kind is not Data.
		/// </summary>
		private CancellationTokenSource controlCancellation;

		/// <summary>
		/// Cancelled by OnTimeout on a data timeout, which leaves controlCancellation untouched.
		/// </summary>
		private CancellationTokenSource dataCancellation;

		private Task completionTask;

		private ServerSession serverSession;

		private FtpSessionState sessionState;

		private string clientName;

		private Exception lastError;

		/// <summary>
		/// Cleared by ReleasePassiveListener unless it is called with keepField set.
		/// </summary>
		private Socket passiveListener;

		/// <summary>
		/// Starts as a default ArraySegment with Count 0. GetBuffer only ever replaces it with a
		/// larger array and never shrinks it.
		/// </summary>
		private ArraySegment<byte> buffer;

		private IUserContext userContext;

		private IpocFileSystem fileSystem;

		/// <summary>
		/// ResolvePath hands this to ListingFormat.NormalizePath and then calls its Resolve to join
		/// the normalized path to a directory.
		/// </summary>
		private PathSemanticsInfo pathSemantics;

		private ItemInfo renameFromItem;

		private string renameFromPath;

		private bool epsvAll;

		private object boundSession;

		private string currentDirectory;

		/// <summary>
		/// Read from the control channel at each access instead of being stored in a field.
		/// </summary>
		internal CertificateChain ControlCertificate => controlChannel.ClientCertificate;
	}
}

namespace wstin
{
	internal partial class FtpSession
	{
		/// <summary>
		/// Every entry method below has the same shape. A default state machine struct receives a
		/// fresh AsyncTaskMethodBuilder, a reference to this session and any stored argument, and
		/// state -1 marks it as not yet started. Start runs the body synchronously up to its first
		/// incomplete await, and the returned Task completes when the body finishes or faults.
		/// </summary>
		[AsyncStateMachine(typeof(FeatStateMachine))]
		internal Task FeatAsync()
		{
			FeatStateMachine stateMachine = default(FeatStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(UnknownCommandStateMachine))]
		internal Task UnknownCommandAsync(string command)
		{
			UnknownCommandStateMachine stateMachine = default(UnknownCommandStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.command = command;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		/// <summary>
		/// NOOP takes no argument, so the state machine receives only the session before Start.
		/// </summary>
		[AsyncStateMachine(typeof(NoopStateMachine))]
		internal Task NoopAsync()
		{
			NoopStateMachine stateMachine = default(NoopStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(QuitStateMachine))]
		internal Task QuitAsync()
		{
			QuitStateMachine stateMachine = default(QuitStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(AborStateMachine))]
		internal Task AborAsync()
		{
			AborStateMachine stateMachine = default(AborStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(HelpStateMachine))]
		internal Task HelpAsync(string argument)
		{
			HelpStateMachine stateMachine = default(HelpStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.argument = argument;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(AcctStateMachine))]
		internal Task AcctAsync(string argument)
		{
			AcctStateMachine stateMachine = default(AcctStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.argument = argument;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(SystStateMachine))]
		internal Task SystAsync(string argument)
		{
			SystStateMachine stateMachine = default(SystStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		/// <summary>
		/// The argument is stored under the name optionText, so the body refers to it by that name
		/// and not as argument.
		/// </summary>
		[AsyncStateMachine(typeof(OptsStateMachine))]
		internal Task OptsAsync(string argument)
		{
			OptsStateMachine stateMachine = default(OptsStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.optionText = argument;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		/// <summary>
		/// CDUP takes no argument, so its state machine receives only the session.
		/// </summary>
		[AsyncStateMachine(typeof(CdupStateMachine))]
		internal Task CdupAsync()
		{
			CdupStateMachine stateMachine = default(CdupStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		/// <summary>
		/// The raw argument is stored as given, and nothing here resolves or checks it before
		/// Start.
		/// </summary>
		[AsyncStateMachine(typeof(CwdStateMachine))]
		internal Task CwdAsync(string argument)
		{
			CwdStateMachine stateMachine = default(CwdStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.argument = argument;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(PwdStateMachine))]
		internal Task PwdAsync()
		{
			PwdStateMachine stateMachine = default(PwdStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(MkdStateMachine))]
		internal Task MkdAsync(string argument)
		{
			MkdStateMachine stateMachine = default(MkdStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.argument = argument;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(RmdStateMachine))]
		internal Task RmdAsync(string argument)
		{
			RmdStateMachine stateMachine = default(RmdStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.argument = argument;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(RnfrStateMachine))]
		internal Task RnfrAsync(string argument)
		{
			RnfrStateMachine stateMachine = default(RnfrStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.argument = argument;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		[AsyncStateMachine(typeof(RntoStateMachine))]
		internal Task RntoAsync(string argument)
		{
			RntoStateMachine stateMachine = default(RntoStateMachine);
			stateMachine.builder = AsyncTaskMethodBuilder.Create();
			stateMachine.session = this;
			stateMachine.argument = argument;
			stateMachine.state = -1;
			stateMachine.builder.Start(ref stateMachine);
			return stateMachine.builder.Task;
		}

		private string ResolvePath(string directory, string path)
		{
			// The path is normalized first, using acceptWindowsPaths, and only then combined with
			// the base directory by pathSemantics.
			string normalized = ListingFormat.NormalizePath(path, pathSemantics, acceptWindowsPaths);
			return pathSemantics.Resolve(directory, normalized);
		}

		/// <summary>
		/// Returns the shared segment whenever it already holds at least size bytes, so a caller
		/// may get more room than it asked for. Otherwise it allocates a fresh array of exactly
		/// size bytes and drops the old one without copying its contents. Example: with a 4096-byte
		/// segment, a request for 65536 allocates 65536 bytes, and a later request for 4096 gets
		/// that same 65536-byte segment back. A size of 0 on the initial default segment returns it
		/// unchanged, with no array behind it.
		/// </summary>
		private ArraySegment<byte> GetBuffer(int size)
		{
			if (buffer.Count < size)
			{
				buffer = new ArraySegment<byte>(new byte[size]);
			}
			return buffer;
		}

		private FtpReply GetReplyBuilder()
		{
			// One builder is kept per handler and handed out again on every call. A builder
			// obtained earlier must no longer be in use when this is called again. A reused
			// builder goes through Clear before it is returned.
			if (replyBuilder == null)
			{
				replyBuilder = new FtpReply();
			}
			else
			{
				replyBuilder.Clear();
			}
			return replyBuilder;
		}

		/// <summary>
		/// Does nothing while sessionState.IsClosingOrClosed is set. A data timeout cancels only
		/// dataCancellation and leaves the control connection running. Every other kind cancels
		/// controlCancellation. The matching source must be non-null when this runs, or Cancel
		/// throws NullReferenceException.
		/// </summary>
		private void OnTimeout(ChannelKind kind)
		{
			if (!sessionState.IsClosingOrClosed)
			{
				if (kind == ChannelKind.Data)
				{
					LogInfo("Data connection timed out.");
					dataCancellation.Cancel();
				}
				else
				{
					LogInfo("Control connection timed out.");
					controlCancellation.Cancel();
				}
			}
		}

		private bool IsDataTimeout(Exception error)
		{
			// Returns false whenever shutdown has been requested, whatever the error. With no
			// error, the IsDataTimedOut option decides alone. With an error, it reports when
			// IsDataTimedOut is set and FtpExtensions.IsCancellation accepts the error, or whenever
			// FtpExtensions.IsTimeout accepts it, even with IsDataTimedOut off.
			return !sessionCancellation.IsCancellationRequested && (error == null ? timeouts.IsDataTimedOut : ((timeouts.IsDataTimedOut && FtpExtensions.IsCancellation(error)) || FtpExtensions.IsTimeout(error)));
		}

		private bool IsIdleTimeout(Exception error)
		{
			// Same rule as IsDataTimeout, but driven by the IsIdleTimedOut option instead of
			// IsDataTimedOut.
			return !sessionCancellation.IsCancellationRequested && (error == null ? timeouts.IsIdleTimedOut : ((timeouts.IsIdleTimedOut && FtpExtensions.IsCancellation(error)) || FtpExtensions.IsTimeout(error)));
		}

		private void CloseDirectory(IpocDirectory directory, bool completed)
		{
			// A null directory is skipped. A failure while closing is passed to LogFailure instead
			// of propagating, so the caller's cleanup goes on.
			try
			{
				if (directory != null)
				{
					directory.Close(completed);
				}
			}
			catch (Exception error)
			{
				LogFailure("An error occurred while closing directory: {0}", error, true);
			}
		}

		private void CloseFile(VirtualFileStream file, bool completed)
		{
			// Same rule for files: null is skipped and a closing error goes to LogFailure instead
			// of being thrown.
			try
			{
				if (file != null)
				{
					file.Close(completed);
				}
			}
			catch (Exception error)
			{
				LogFailure("An error occurred while closing file: {0}", error, true);
			}
		}

		/// <summary>
		/// The field is copied to a local first, so the socket is still closed even when the field
		/// is cleared before Close runs. With keepField set, the field keeps pointing at the closed
		/// socket. Any exception from Close is swallowed, and a second call after the field was
		/// cleared returns at once.
		/// </summary>
		private void ReleasePassiveListener(bool keepField = false)
		{
			Socket socket = passiveListener;
			if (socket == null)
			{
				return;
			}
			if (!keepField)
			{
				passiveListener = null;
			}
			try
			{
				socket.Close();
			}
			catch
			{
			}
		}

		private Task SendReplyAsync(string format, object arg0)
		{
			// Formats the reply through StringUtil and then sends the resulting line with
			// SendResponseAsync. The two- and three-argument overloads below follow the same path.
			return SendResponseAsync(StringUtil.Format(format, arg0));
		}

		private Task SendReplyAsync(string format, object arg0, object arg1)
		{
			return SendResponseAsync(StringUtil.Format(format, arg0, arg1));
		}

		private Task SendReplyAsync(string format, object arg0, object arg1, object arg2)
		{
			return SendResponseAsync(StringUtil.Format(format, arg0, arg1, arg2));
		}

		private Task<bool> TrySendResponseAsync(string format, object arg0)
		{
			// Formats the reply, then takes its bool result from the single-argument
			// TrySendResponseAsync.
			return TrySendResponseAsync(StringUtil.Format(format, arg0));
		}

		/// <summary>
		/// 125 is sent only when dataState.PendingConnection.IsCompletedSuccessfully is true and
		/// its Result has a non-null Channel. Otherwise 150 is sent. Because the condition
		/// short-circuits, Result is read only after IsCompletedSuccessfully has returned true.
		/// Either reply goes through TrySendResponseAsync, so the outcome comes back as a bool.
		/// </summary>
		private Task<bool> SendOpeningDataReplyAsync()
		{
			// Both replies fill the placeholder with the transfer type, turned into text by
			// FtpExtensions.ToTypeString.
			return !dataState.PendingConnection.IsCompletedSuccessfully || dataState.PendingConnection.Result.Channel == null
				? TrySendResponseAsync("150 Opening '{0}' data connection.", FtpExtensions.ToTypeString(dataState.TransferType))
				: TrySendResponseAsync("125 Data connection already open; starting '{0}' transfer.", FtpExtensions.ToTypeString(dataState.TransferType));
		}

		/// <summary>
		/// Closes the socket only when the task has already completed, and a task still running is
		/// left alone. Reading Result on a faulted or cancelled task throws, and the empty catch
		/// absorbs that as well as any error from Close. The return value is always null.
		/// </summary>
		private static object CloseCompletedSocket(Task<Socket> socketTask)
		{
			if (socketTask.IsCompleted)
			{
				try
				{
					socketTask.Result.Close();
				}
				catch
				{
				}
			}
			return null;
		}
	}
}
