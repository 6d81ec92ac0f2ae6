/*
 * Runs an FTP session from start to end and opens its data connections. RunAsync starts the
 * timeouts and calls InitializeAsync, which checks the protection and TLS modes and, in implicit
 * mode, secures the control connection first. It then sends the welcome message and hands over to
 * ProcessCommandsAsync. That loop reads command lines, checks each against the transfer and
 * session state, and runs it. CreateDataConnectionAsync stores a new FtpChannel in dataState and,
 * when secure, negotiates TLS and can insist that the data session resumes the control
 * connection's TLS session. Errors the session can survive become replies; the rest reach
 * RunAsync, which logs them, sends a final error reply where the connection still allows it,
 * signals completion and closes the session.
 */
namespace wstin
{
    using System;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Rebex;
    using Rebex.Net;
    using Rebex.Net.Servers;
    using Rebex.Net.Servers.Ftp;

    internal partial class FtpSession :
        IServerSession,
        IDisposable,
        IChannelInfo,
        IOutgoingChannel
    {
        /// <summary>
        /// The result is either the channel now held in dataState or one of the prepared failure
        /// responses (resumption required, secure timeout, cannot secure).
        /// </summary>
        private async Task<DataConnectionResult> CreateDataConnectionAsync(Socket socket, bool secure, CancellationToken token)
        {
            // The channel is put in dataState before any TLS work, so it is already the current
            // data connection when the finally block below closes it after a failure.
            this.dataState.DataChannel = new FtpChannel(socket, secure, true,
                    this.settings, this.tlsParameters, this.timeouts, this.log, token);

            if (secure)
            {
                // secured becomes true only after every check passes. Any early return or
                // exception leaves it false, so the finally block closes the data connection.
                bool secured = false;
                try
                {
                    try
                    {
                        await this.dataState.DataChannel.SecureAsync(this.certificates).ConfigureAwait(false);

                        // When resumption is required, a data connection is accepted only if its
                        // TLS session can be tied back to the control connection's session. A data
                        // session without session data is refused at once.
                        if (this.settings.FtpRequireDataSessionResumption)
                        {
                            TlsSession sslSession = this.dataState.DataChannel.Session;
                            if (sslSession == null)
                            {
                                this.LogInfo("Closing data connection - TLS session resumption required (either none or invalid or expired resumption data received).");
                                return resumptionRequiredResponse;
                            }
                            // Under TLS 1.3 the ID of the ticket behind the pre-shared key must
                            // equal the ticket ID recorded for the control channel. A missing
                            // ticket gives a null ID, which fails unless the control ticket ID is
                            // also null.
                            if (this.controlChannel.Cipher?.Protocol == TlsProtocol.TLS13)
                            {
                                //TLS 1.3
                                var sessionTicket = sslSession.PreSharedKeys.GetPreSharedKey(null)?.Ticket;
                                if (sessionTicket?.Id != this.controlChannel.SessionTicketId)
                                {
                                    this.LogInfo("Closing data connection - TLS session resumed with unexpected PSK session ticket.");
                                    return resumptionRequiredResponse;
                                }
                            }
                            else
                            {
                                //TLS < 1.3
                                var dataSessionId = sslSession.SessionId;
                                // Below TLS 1.3, a null data session ID or a null control session
                                // ID skips the comparison. Only two IDs that both exist and differ
                                // ordinally are refused. For example, data "ab" with control "ab"
                                // passes, while data "ab" with control "cd" is refused.
                                if (dataSessionId != null)
                                {
                                    var controlSessionId = this.controlChannel.Session?.SessionId;
                                    if (controlSessionId != null && !dataSessionId.Equals(controlSessionId, StringComparison.Ordinal))
                                    {
                                        this.LogInfo("Closing data connection - TLS session resumption required (either none or invalid or expired resumption data received).");
                                        return resumptionRequiredResponse;
                                    }
                                }
                            }
                        }

                        secured = true;
                    }
                    catch (Exception ex)
                    {
                        this.LogOperationFailure(ex, "Unable to secure data connection.", LogLevel.Info, true);
                        // A timeout gets its own reply so the client can tell it apart from a
                        // failed handshake. The failure is logged at Info level.
                        return this.IsDataTimeout(ex) ? secureDataTimedOutResponse : cannotSecureDataResponse;
                    }
                }
                finally
                {
                    // This block runs for the early returns as well as the exceptions, so no
                    // half-secured channel is left open.
                    if (!secured)
                        await this.CloseCurrentDataConnectionAsync(false).ConfigureAwait(false);
                }
            }

            // Reached for a plain connection or one that passed every TLS check.
            return this.dataState.DataChannel;
        }

        /// <summary>
        /// The caller waits on sessionCompletion. It is signalled in the finally block whatever the
        /// outcome, so the caller is released even if initialization fails.
        /// </summary>
        private async Task RunAsync(TaskCompletionSource<object> sessionCompletion)
        {
            try
            {
                this.LogDebug("Starting session.");
                // The timeouts start before any control-connection I/O, including the implicit TLS
                // handshake inside InitializeAsync.
                this.timeouts.Start();
                if (!await this.InitializeAsync().ConfigureAwait(false))
                    return;

                if (await this.SendWelcomeMessageAsync().ConfigureAwait(false))
                {
                    this.LogDebug("Session started.");
                    await this.ProcessCommandsAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged, but only failures not judged expected are kept in
                // lastError.
                if (!this.IsExpectedFailure(ex))
                    this.lastError = ex;

                this.LogException(LogLevel.Error, "Session ended with error: {0}", ex, true);

                // After cancellation or a lost connection no final reply is attempted, because
                // there is no one left to read it.
                if (FtpExtensions.ContainsCancellation(ex) || this.controlCancellation.IsCancellationRequested)
                    return;

                var socketException = FtpExtensions.FindException<SocketException>(ex);
                if (socketException != null && SocketUtil.IsConnectionLost(socketException))
                    return;

                // The final reply is best effort. If sending it fails, the error is logged at
                // Debug level and swallowed, so the finally block still runs.
                try
                {
                    // Tell the client that the session failed.
                    await this.responseWriter.WriteLineAsync(InternalErrorReply).ConfigureAwait(false);
                }
                catch (Exception ex2)
                {
                    this.LogOperationFailure(ex2, "Unable to send final '550' response.", LogLevel.Debug, false);
                }
            }
            finally
            {
                // Completion is set before CloseSessionAsync is awaited, so waiters resume without
                // waiting for the close to finish.
                sessionCompletion.SetResult(null);
                await this.CloseSessionAsync(false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns false, without changing state, on any unknown protection or TLS mode (logged as
        /// four hex digits) or on a failed implicit handshake. RunAsync then ends before the
        /// welcome message.
        /// </summary>
        private async Task<bool> InitializeAsync()
        {
            switch (this.controlProtection)
            {
                case FtpProtection.Clear:
                case FtpProtection.Safe:
                case FtpProtection.Confidential:
                    break;
                default:
                    this.LogError("Unknown control connection protection mode (0x{0:X4}).", (int)this.controlProtection);
                    return false;
            }
            switch (this.dataProtection)
            {
                case FtpProtection.Clear:
                case FtpProtection.Safe:
                case FtpProtection.Confidential:
                    break;
                default:
                    this.LogError("Unknown data connection protection mode (0x{0:X4}).", (int)this.dataProtection);
                    return false;
            }

            // Explicit mode logs both protection modes, None logs only the TLS mode, and Implicit
            // secures the control connection before anything else is sent.
            switch (this.sslMode)
            {
                case SslMode.Explicit:
                    this.LogDebug("Control connection TLS mode is '{0}'.", this.sslMode);
                    this.LogDebug("Control connection protection mode is '{0}'.", FtpExtensions.ToProtectionString(this.controlProtection));
                    this.LogDebug("Data connection protection mode is '{0}'.", FtpExtensions.ToProtectionString(this.dataProtection));
                    break;
                case SslMode.None:
                    this.LogDebug("Control connection TLS mode is '{0}'.", this.sslMode);
                    break;
                case SslMode.Implicit:
                    this.LogDebug("Control connection TLS mode is '{0}'.", this.sslMode);
                    this.LogDebug("Data connection protection mode is '{0}'.", FtpExtensions.ToProtectionString(this.dataProtection));
                    if (!await this.SecureControlConnectionAsync().ConfigureAwait(false))
                        return false;
                    break;
                default:
                    this.LogError("Unknown TLS Mode (0x{0:X4}).", (int)this.sslMode);
                    return false;
            }

            // The state becomes Running only after every check and any implicit handshake have
            // succeeded.
            this.TrySetState(FtpState.Running);
            return true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "By design.")]
        private async Task ProcessCommandsAsync()
        {
            // One iteration handles one command line. The loop ends on end of input, a closing
            // state, a command that closes the session, an unrecoverable error, or a reply that
            // cannot be sent.
            while (true)
            {
                // command is reset on each pass. If ReadCommandAsync throws a recoverable
                // exception, command stays uninitialized and the check after the try block ends
                // the loop.
                FtpCommand command = default(FtpCommand);
                try
                {
                    string commandLine = await this.ReadCommandAsync().ConfigureAwait(false);

                    // No more commands, the connection has been closed.
                    if (commandLine == null)
                        break;

                    command = new FtpCommand(commandLine, false);

                    // In certain states not all commands can be issued. Check if we are allowed to continue.
                    if (this.dataState.TransferTask != null && !command.AllowedDuringTransfer)
                    {
                        await this.SendReplyAsync("550 Cannot process '{0}' during data transfer.", command.Verb).ConfigureAwait(false);
                        continue;
                    }

                    // Process the command.
                    switch (this.sessionState.State)
                    {
                        case FtpState.Running:
                            // In Running state, commands that need a login are refused until the
                            // user has logged in.
                            if (command.RequiresLogin && !this.login.IsLoggedIn)
                            {
                                await this.SendResponseAsync(NotLoggedInReply).ConfigureAwait(false);
                                continue;
                            }
                            break;
                        // A login waiting for PASS is abandoned by any other verb. The finally
                        // block resets the login and returns to Running even if sending the reply
                        // throws.
                        case FtpState.WaitingForPassword:
                            if (command.Verb != "PASS")
                            {
                                // Special case, two step authentication.
                                try
                                {
                                    await this.SendResponseAsync(PassExpectedReply).ConfigureAwait(false);
                                }
                                finally
                                {
                                    this.login.Reset();
                                    this.TrySetState(FtpState.Running);
                                }
                                continue;
                            }
                            break;
                        // The same applies while ACCT is expected.
                        case FtpState.WaitingForAccount:
                            // Special case, two step authentication.
                            if (command.Verb != "ACCT")
                            {
                                try
                                {
                                    await this.SendResponseAsync(AcctExpectedReply).ConfigureAwait(false);
                                }
                                finally
                                {
                                    this.login.Reset();
                                    this.TrySetState(FtpState.Running);
                                }
                                continue;
                            }
                            break;
                        // Any verb other than RNTO drops the pending rename source (both item and
                        // path) before returning to Running.
                        case FtpState.WaitingForRNTO:
                            // Special case - expecting a destination file name or refusal to rename.
                            if (command.Verb != "RNTO")
                            {
                                try
                                {
                                    await this.SendResponseAsync(ExpectedRntoReply).ConfigureAwait(false);
                                }
                                finally
                                {
                                    this.renameFromItem = null;
                                    this.renameFromPath = null;
                                    this.TrySetState(FtpState.Running);
                                }
                                continue;
                            }
                            break;
                        // Returns directly, so the end-of-loop check is skipped.
                        case FtpState.EndingSession:
                        case FtpState.Closing:
                        case FtpState.Closed:
                            // The session is over.
                            return;
                        // The thrown exception is caught by whichever handler below matches its
                        // type.
                        default:
                            // This shouldn't have happened.
                            throw CreateSessionException("Unexpected state (0x{0:X4}).", (int)this.sessionState.State);
                    }

                    await command.RunAsync(this).ConfigureAwait(false);
                }
                catch (VirtualFileSystemException localFileException)
                {
                    // A missing path gets fixed text, and other file system errors pass on their
                    // own message after "550 ". If the reply cannot be sent, the loop ends.
                    var type = (localFileException.ErrorCode == FileSystemErrorCode.PathNotFound) ? "No such file or directory." : localFileException.Message;
                    if (!await this.TrySendResponseAsync("550 " + type).ConfigureAwait(false))
                        break;
                }
                catch (FtpSessionException ex)
                {
                    // Exceptions that leave the session unusable go up to RunAsync. Exceptions
                    // already marked handled need no further reply.
                    if (!ex.IsSessionUsable)
                        throw;

                    if (!ex.Handled)
                    {
                        this.LogInfo("An error occurred: {0}", ex.Message);
                        if (!await this.TrySendResponseAsync(InternalErrorReply).ConfigureAwait(false))
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An idle timeout sends a timed-out reply and ends the session. Any other
                    // unexpected exception is logged, sent an internal error reply and also ends
                    // the loop, whether or not that reply was delivered.
                    if (this.IsIdleTimeout(ex))
                    {
                        await this.TrySendResponseAsync(OperationTimedOutReply).ConfigureAwait(false);
                        break;
                    }

                    this.LogFailure("An error occurred: {0}", ex, FtpExtensions.IsHandled(ex));
                    await this.TrySendResponseAsync(InternalErrorReply).ConfigureAwait(false);
                    break;
                }

                // If the client is shutting down the connection, end the loop.
                if (command.IsUninitialized || command.ClosesSession || this.sessionState.State == FtpState.EndingSession)
                    break;
            }
        }
    }
}
