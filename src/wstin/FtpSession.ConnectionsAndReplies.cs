#region

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;

#endregion

namespace wstin
{
    internal partial class FtpSession
    {
        /// <summary>
        /// Closes the control connection.
        /// </summary>
        private async Task CloseControlConnectionAsync(bool immediate)
        {
            try
            {
                // A graceful shutdown, which waits for the client's confirmation, is only
                // attempted when the close isn't immediate and the control connection wasn't
                // canceled. Otherwise the connection is shut down without waiting.
                await controlChannel.ShutdownAsync(!immediate && !controlCancellation.IsCancellationRequested,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogFailure("An error occurred while shutting down control connection: {0}", ex, true);
            }

            LogInfo("Closing control connection.");

            // The close still runs if the shutdown failed, so the socket is always released.
            try
            {
                await controlChannel.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogFailure("An error occurred while closing control connection: {0}", ex, true);
            }
        }

        /// <summary>
        /// Closes the current data connection.
        /// </summary>
        private async Task CloseCurrentDataConnectionAsync(bool immediate = false)
        {
            var connection = dataState.DataChannel;
            if (connection == null)
            {
                return;
            }

            // An immediate close keeps the reference in dataState.DataChannel and only closes the
            // connection.
            if (!immediate)
            {
                dataState.DataChannel = null;
            }

            LogInfo("Closing data connection.");

            try
            {
                await connection.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogFailure("An error occurred while closing data connection: {0}", ex, true);
            }
        }

        /// <summary>
        /// Takes over the pending data connection. Returns null when it could not be established;
        /// the failure reply has been sent then.
        /// </summary>
        private async Task<FtpChannel> OpenDataChannelAsync()
        {
            try
            {
                var task = dataState.PendingConnection;
                if (task == null)
                {
                    throw new FtpSessionException("No pending data connection to establish.", true);
                }

                // The task is cleared before awaiting, so a later close will not discard a
                // connection that this caller is taking over.
                dataState.PendingConnection = null;
                // Transfer mode starts here, so waiting for the data connection is bounded by the
                // data idle timeout and not counted as session idle time.
                timeouts.StartTransfer();

                var result = await task.ConfigureAwait(false);
                if (result.Error != null)
                {
                    // A non-null Error means the attempt produced a reply (for example a 425
                    // refusal) that must reach the client. In that case Channel is null.
                    await SendResponseAsync(result.Error).ConfigureAwait(false);
                }

                return result.Channel;
            }
            finally
            {
                // The passive listener is always released after one connection attempt, whether it
                // succeeded or not.
                ReleasePassiveListener(false);
            }
        }

        /// <summary>
        /// Discards the pending data connection.
        /// </summary>
        private async Task DiscardPendingDataConnectionAsync(bool immediate = false)
        {
            try
            {
                var task = dataState.PendingConnection;

                if (task == null)
                {
                    return;
                }

                if (!immediate)
                {
                    // With immediate set, the pending task is left in place and only its
                    // connection is closed. Otherwise the task is detached first, so no one else
                    // awaits it.
                    dataState.PendingConnection = null;
                }

                try
                {
                    if (task.IsCompleted)
                    {
                        LogInfo("Discarding data connection.");
                    }
                    else
                    {
                        LogInfo("Cancelling attempt to establish data connection.");
                        // Cancelling the data token is what aborts a connect or accept that is
                        // still in progress, so the awaited task below can finish.
                        dataCancellation.Cancel();
                    }
                }
                catch
                {
                }

                // Every failure of the pending task is swallowed. A cancelled or failed attempt
                // only needs to end, and it has no connection to close.
                try
                {
                    var result = await task.ConfigureAwait(false);
                    if (result.Channel != null)
                    {
                        if (!immediate && dataState.DataChannel == result.Channel)
                        {
                            dataState.DataChannel = null;
                        }

                        try
                        {
                            await result.Channel.DisposeAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            LogFailure("An error occurred while closing data connection: {0}", ex, true);
                        }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // The listener is released even on early return or failure. The immediate flag is
                // passed through so release can match this close mode.
                ReleasePassiveListener(immediate);
            }
        }

        /// <summary>
        /// Sends a reply made of a code and a text, which may span several lines.
        /// </summary>
        private async Task SendResponseAsync(string code, string message)
        {
            try
            {
                await responseWriter.WriteResponseAsync(code, message).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogOperationFailure(ex, "Unable to send response.", LogLevel.Info, false);
                // Handled = true marks the failure as already traced. The session ends on the
                // exception without reporting it again.
                throw new FtpSessionException(FtpSessionErrorReason.ResponseNotSent, ex) { Handled = true };
            }
        }

        /// <summary>
        /// Sends a prepared (possibly multi-line) reply.
        /// </summary>
        private async Task SendResponseAsync(FtpReply reply)
        {
            try
            {
                await responseWriter.WriteReplyAsync(reply, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogOperationFailure(ex, "Unable to send response.", LogLevel.Info, false);
                throw new FtpSessionException(FtpSessionErrorReason.ResponseNotSent, ex) { Handled = true };
            }
        }

        /// <summary>
        /// Sends one complete reply line.
        /// </summary>
        private async Task SendResponseAsync(string line)
        {
            try
            {
                await responseWriter.WriteLineAsync(line).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogOperationFailure(ex, "Unable to send response.", LogLevel.Info, false);
                throw new FtpSessionException(FtpSessionErrorReason.ResponseNotSent, ex) { Handled = true };
            }
        }

        /// <summary>
        /// This is the non-throwing variant, for callers that must continue or wind down quietly
        /// when the client is gone.
        /// </summary>
        private async Task<bool> TrySendResponseAsync(string line)
        {
            try
            {
                await responseWriter.WriteLineAsync(line).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                LogOperationFailure(ex, "Unable to send response.", LogLevel.Info, false);
                return false;
            }
        }

        /// <summary>
        /// Sends the 220 greeting; false when it could not be sent.
        /// </summary>
        private async Task<bool> SendWelcomeMessageAsync()
        {
            try
            {
                // Without a configured message, the default line is written as it stands. A
                // configured message is wrapped as a 220 reply.
                if (string.IsNullOrEmpty(welcomeMessage))
                {
                    await responseWriter.WriteLineAsync(ReadyReply).ConfigureAwait(false);
                }
                else
                {
                    await responseWriter.WriteResponseAsync("220", welcomeMessage).ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogOperationFailure(ex, "Unable to send welcome message.", LogLevel.Info, false);
                return false;
            }
        }

        /// <summary>
        /// Accepts one connection on the passive listener; null on failure or cancellation.
        /// </summary>
        private async Task<Socket> GetDataSocketAsync(CancellationToken cancellationToken)
        {
            try
            {
                var connectionTask = passiveListener.AcceptAsync();
                Socket socket = null;

                try
                {
                    await BoundedWait.WithCancellation(connectionTask, cancellationToken).ConfigureAwait(false);
                    socket = connectionTask.Result;
                }
                finally
                {
                    // The listener is released as soon as one accept finishes either way, so each
                    // passive listener serves at most one data connection.
                    ReleasePassiveListener(false);
                    // The socket is still null here if the accept was cancelled or failed. The
                    // accept may still complete later, so any socket it produces is closed by a
                    // continuation and does not leak.
                    if (socket == null)
                    {
                        TaskHelper.Forget(connectionTask.ContinueWith<object>(CloseCompletedSocket));
                    }
                }

                socket.NoDelay = true;
                return socket;
            }
            catch (Exception ex)
            {
                LogOperationFailure(ex, "Unable to establish data connection.", LogLevel.Info, true);
                return null;
            }
        }

        /// <summary>
        /// Connects to the client's data port; null on failure.
        /// </summary>
        private async Task<Socket> ConnectActiveSocketAsync(IPEndPoint ep, CancellationToken cancellationToken)
        {
            var bound = false;
            var socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // An FTP control connection on a privileged port (below 1024, normally 21) gets
                // active data connections sourced from the port just below it (e.g. 21 gives 20).
                // A control port of 0 is never below 1024 here, so port - 1 is never negative.
                if (controlChannel.LocalEndPoint.Port < 1024)
                {
                    // ReuseAddress is set before Bind so that back-to-back active connections can
                    // all bind the same local port while earlier sockets are still lingering.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.Bind(new IPEndPoint(controlChannel.LocalEndPoint.Address, controlChannel.LocalEndPoint.Port - 1));
                }

                // This is set after the optional bind, so that the error message below can tell a
                // bind failure from a connect failure.
                bound = true;
                await BoundedWait.WithCancellation(socket.ConnectAsync(ep), cancellationToken).ConfigureAwait(false);
                socket.NoDelay = true;
                return socket;
            }
            catch (Exception ex)
            {
                try
                {
                    socket.Close();
                }
                catch
                {
                }
                var msg = bound
                    ? StringUtil.Format("Unable to establish data connection to {0}.", ep)
                    : StringUtil.Format("Unable to bind socket for data connection to {0}.", ep);
                LogOperationFailure(ex, msg, LogLevel.Info, true);

                return null;
            }
        }

        /// <summary>
        /// Opens an active data connection.
        /// </summary>
        private async Task<DataConnectionResult> EstablishActiveConnectionAsync(IPEndPoint ep, bool protect, CancellationToken cancellationToken)
        {
            var socket = await ConnectActiveSocketAsync(ep, cancellationToken).ConfigureAwait(false);
            if (socket == null)
            {
                // A data timeout while the transfer command waited for this connection gets its
                // own reply.
                return IsDataTimeout(null) ? openDataTimedOutResponse : cannotOpenDataResponse;
            }
            LogInfo("Established data connection to {0} in active mode.", ep);

            return await CreateDataConnectionAsync(socket, protect, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts a passive data connection.
        /// </summary>
        private async Task<DataConnectionResult> EstablishPassiveConnectionAsync(bool protect, CancellationToken cancellationToken)
        {
            var socket = await GetDataSocketAsync(cancellationToken).ConfigureAwait(false);
            if (socket == null)
            {
                // A data timeout while the transfer command waited for this connection gets its
                // own reply.
                return IsDataTimeout(null) ? openDataTimedOutResponse : cannotOpenDataResponse;
            }

            var ep = socket.RemoteEndPoint as IPEndPoint;
            var trustedAddress = controlChannel.RemoteEndPoint.Address;

            // In passive mode, a data connection is only accepted from the control connection's
            // client address, unless the settings allow other endpoints. The socket is closed
            // before the 425 reply is built.
            if (!ep.Address.Equals(trustedAddress) && !settings.FtpAllowForeignDataConnections)
            {
                try
                {
                    socket.Close();
                }
                catch
                {
                }

                LogError(StringUtil.Format("Rejecting data connection from {0} (only {1} is allowed).", ep.Address,
                    trustedAddress));

                var reply = new FtpReply();
                // This is a two-line 425 reply. The "425-" line is a continuation and the final
                // "425 " line ends the reply.
                reply.AddFormat("425-Rejecting data connection from {0} (only {1} is allowed).", ep.Address,
                    trustedAddress);
                reply.Add("425 Closing data connection; transfer not started.");
                return reply;
            }

            LogInfo("Established data connection to {0} in passive mode.", ep);

            return await CreateDataConnectionAsync(socket, protect, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Closes the data channel and clears the transfer, its REST offset and transfer timing.
        /// </summary>
        private async Task CloseDataChannelAsync()
        {
            await CloseCurrentDataConnectionAsync(false).ConfigureAwait(false);
            dataState.ResetTransfer();
            ClearRestartAndTiming();
        }

        /// <summary>
        /// Waits for the running transfer, closes its data channel and sends the final 226 or 426
        /// reply. Returns false only when that reply could not be sent.
        /// </summary>
        private async Task<bool> CompleteTransferAsync()
        {
            var task = dataState.TransferTask;
            if (task == null)
            {
                return true;
            }

            var status = TransferResult.Success;
            Exception error = null;
            try
            {
                status = await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Read before CloseDataChannelAsync, which ends the transfer timing and with it the
            // timed-out flag.
            var timedOut = error != null && IsDataTimeout(error);

            // The data channel is always closed before any reply is sent.
            await CloseDataChannelAsync().ConfigureAwait(false);

            try
            {
                if (error != null)
                {
                    // Cancellation-type failures give "timed out" or "canceled". Any other failure
                    // is logged and reported as failed.
                    if (FtpExtensions.IsCancellation(error) || timedOut)
                    {
                        await SendResponseAsync(timedOut ? "426 Transfer timed out." : "426 Transfer canceled.").ConfigureAwait(false);
                    }
                    else
                    {
                        LogFailure("Data transfer failed: {0}", error, true);
                        await SendResponseAsync("426 Transfer failed.").ConfigureAwait(false);
                    }
                }
                else if (status != TransferResult.Success)
                {
                    // A transfer that succeeded but had trouble shutting down the data connection
                    // is still reported with 226. Only the text differs.
                    await SendResponseAsync("226 Transfer complete (shut-down on data connection failed).").ConfigureAwait(false);
                }
                else
                {
                    await SendResponseAsync("226 Transfer complete.").ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception failure)
            {
                LogFailure("Failed to send final data transfer response: {0}", failure, true);
                return false;
            }
        }

        /// <summary>
        /// Cancels the running transfer and waits for it to end, at most settings.taskWaitTimeout.
        /// Failures are logged, never thrown. Unless keep is set, the transfer is taken off the
        /// session first.
        /// </summary>
        private async Task AbortTransferAsync(bool keep = false)
        {
            var task = dataState.TransferTask;
            if (task == null)
            {
                return;
            }

            if (!keep)
            {
                dataState.ResetTransfer();
            }

            try
            {
                // Cancelling the data token stops only the current transfer; the session remains
                // open.
                dataCancellation.Cancel();
                await BoundedWait.WithTimeout(task, settings.taskWaitTimeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogOperationFailure(ex, "Data transfer aborted.", LogLevel.Debug, true);
            }
        }

        /// <summary>
        /// Secures the control connection with TLS. On failure the session is to end and false is
        /// returned.
        /// </summary>
        private async Task<bool> SecureControlConnectionAsync()
        {
            TrySetState(FtpState.NegotiatingTls);
            try
            {
                await controlChannel.SecureAsync(certificates).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogOperationFailure(ex, "Unable to secure control connection.", LogLevel.Info, false);
                TrySetState(FtpState.EndingSession);
                return false;
            }

            LogDebug("Control connection secured ({0}).", controlChannel.Cipher?.Protocol);
            TrySetState(FtpState.Running);
            return true;
        }

        /// <summary>
        /// Checked before PORT/EPRT/PASV/EPSV: a clear data connection is refused while data
        /// protection is required. Sends the refusal itself.
        /// </summary>
        private async Task<bool> CheckDataProtectionAsync()
        {
            if (!dataState.IsProtected && dataProtection == FtpProtection.Required)
            {
                await SendResponseAsync("521 Data connection cannot be opened with current 'PROT' setting.").ConfigureAwait(false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checked before a listing (listing set) or a file transfer: the logged-in user must have
        /// a file system whose root still exists. Sends the refusal itself.
        /// </summary>
        private async Task<bool> EnsureFileSystemCredentialsValidAsync(bool listing)
        {
            if (!login.IsLoggedIn || fileSystem == null)
            {
                await SendResponseAsync(NotLoggedInReply).ConfigureAwait(false);
                return false;
            }

            if (fileSystem.GetItemInfo("/") == null)
            {
                LogError("Unable to {0}: virtual root directory does not exist.", listing ? "list directory" : "transfer file");
                await SendResponseAsync("550 File system not available.").ConfigureAwait(false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends 150 or 125 before a transfer; with no PORT or PASV before it, 425 and false.
        /// </summary>
        private async Task<bool> PrepareDataChannelAsync()
        {
            if (dataState.PendingConnection == null)
            {
                await SendResponseAsync(CannotOpenDataReply).ConfigureAwait(false);
                return false;
            }

            return await SendOpeningDataReplyAsync().ConfigureAwait(false);
        }
    }
}
