#region

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net.Servers.Ftp;

#endregion

namespace wstin
{
    internal partial class FtpSession
    {
        private async Task CloseControlConnectionAsync(bool immediate)
        {
            try
            {
                // A graceful shutdown is only attempted when the close isn't immediate, the server
                // isn't stopping and the connection wasn't aborted. Otherwise the connection is
                // torn down at once.
                await m_connection.ShutdownAsync(!immediate && !m_ftpServer.IsStopping && !m_connection.IsAborted,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TraceFailure("An error occurred while shutting down control connection: {0}", ex, true);
            }

            TraceInfo("Closing control connection.");

            // The close still runs if the shutdown failed, so the socket is always released.
            try
            {
                await m_connection.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TraceFailure("An error occurred while closing control connection: {0}", ex, true);
            }
        }

        private async Task CloseCurrentDataConnectionAsync(bool immediate)
        {
            var connection = Data.Connection;
            if (connection == null)
            {
                return;
            }

            // An immediate close keeps the reference in Data.Connection and only closes the
            // connection.
            if (!immediate)
            {
                Data.Connection = null;
            }

            TraceInfo("Closing data connection.");

            try
            {
                await connection.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TraceFailure("An error occurred while closing data connection: {0}", ex, true);
            }
        }

        private async Task<DataConnection> GetDataConnectionAsync()
        {
            try
            {
                var task = Data.PassiveClientConnectionTask;
                if (task == null)
                {
                    throw new FtpSessionException("No pending data connection to establish.", true);
                }

                // The task is cleared before awaiting, so a later close will not discard a
                // connection that this caller is taking over.
                Data.PassiveClientConnectionTask = null;
                // The idle timer restarts so that waiting for the data connection is not counted
                // as session idle time.
                m_idleTimer.Restart();

                var result = await task.ConfigureAwait(false);
                if (result.Response != null)
                {
                    // A non-null Response means the attempt produced a reply (for example a 425
                    // refusal) that must reach the client. In that case Connection may be null.
                    await SendResponseAsync(result.Response).ConfigureAwait(false);
                }

                return result.Connection;
            }
            finally
            {
                // The passive listener is always released after one connection attempt, whether it
                // succeeded or not.
                ReleasePassiveListener(false);
            }
        }

        private async Task CloseDataConnectionAsync(bool immediate = false)
        {
            try
            {
                var task = Data.PassiveClientConnectionTask;

                if (task == null)
                {
                    return;
                }

                if (!immediate)
                {
                    // With immediate set, the pending task is left in place and only its
                    // connection is closed. Otherwise the task is detached first, so no one else
                    // awaits it.
                    Data.PassiveClientConnectionTask = null;
                }

                try
                {
                    if (task.IsCompleted)
                    {
                        TraceInfo("Discarding data connection.");
                    }
                    else
                    {
                        TraceInfo("Cancelling attempt to establish data connection.");
                        // Cancelling the shared disconnect token is what aborts a connect or
                        // accept that is still in progress, so the awaited task below can finish.
                        m_disconnectCts.Cancel();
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
                    if (result.Connection != null)
                    {
                        try
                        {
                            await result.Connection.CloseAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            TraceFailure("An error occurred while closing data connection: {0}", ex, true);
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

        private async Task SendResponseAsync(string code, string message)
        {
            try
            {
                await m_responseWriter.WriteResponseAsync(code, message).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TraceException(ex, "Unable to send response.", LogLevel.Info, false);
                // Handled = true marks the failure as already traced. The session ends on the
                // exception without reporting it again.
                throw new FtpSessionException(Strings.ResponseNotSent, ex, false) { Handled = true };
            }
        }

        private async Task SendResponseAsync(FtpReply reply)
        {
            try
            {
                await m_responseWriter.WriteReplyAsync(reply, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TraceException(ex, "Unable to send response.", LogLevel.Info, false);
                throw new FtpSessionException(Strings.ResponseNotSent, ex, false) { Handled = true };
            }
        }

        private async Task SendResponseAsync(string line)
        {
            try
            {
                await m_responseWriter.WriteLineAsync(line).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TraceException(ex, "Unable to send response.", LogLevel.Info, false);
                throw new FtpSessionException(Strings.ResponseNotSent, ex, false) { Handled = true };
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
                await m_responseWriter.WriteLineAsync(line).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                TraceException(ex, "Unable to send response.", LogLevel.Info, false);
                return false;
            }
        }

        private async Task<bool> SendWelcomeMessageAsync()
        {
            try
            {
                // Without a configured message, the default line is written as it stands. A
                // configured message is wrapped as a 220 reply.
                if (string.IsNullOrEmpty(m_welcomeMessage))
                {
                    await m_responseWriter.WriteLineAsync(DefaultWelcomeMessage).ConfigureAwait(false);
                }
                else
                {
                    await m_responseWriter.WriteResponseAsync("220", m_welcomeMessage).ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception ex)
            {
                TraceException(ex, "Unable to send welcome message.", LogLevel.Info, false);
                return false;
            }
        }

        private async Task<Socket> EstablishPassiveConnectionAsync(CancellationToken cancellationToken)
        {
            try
            {
                var connectionTask = m_passiveListener.AcceptSocketAsync();
                Socket socket = null;

                try
                {
                    socket = await connectionTask.WithCancellation(cancellationToken).ConfigureAwait(false);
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
                        connectionTask.ContinueWith<object>(CloseLateSocket).Forget();
                    }
                }

                socket.NoDelay = true;
                return socket;
            }
            catch (Exception ex)
            {
                TraceException(ex, "Unable to establish data connection.", LogLevel.Info, true);
                return null;
            }
        }

        private async Task<Socket> ConnectActiveSocketAsync(IPEndPoint ep, CancellationToken cancellationToken)
        {
            var bound = false;
            var socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // An FTP control connection on a privileged port (below 1024, normally 21) gets
                // active data connections sourced from the port just below it (e.g. 21 gives 20).
                // A control port of 0 is never below 1024 here, so port - 1 is never negative.
                if (m_connection.LocalEndPoint.Port < 1024)
                {
                    // ReuseAddress is set before Bind so that back-to-back active connections can
                    // all bind the same local port while earlier sockets are still lingering.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.Bind(new IPEndPoint(m_connection.LocalEndPoint.Address, m_connection.LocalEndPoint.Port - 1));
                }

                // This is set after the optional bind, so that the error message below can tell a
                // bind failure from a connect failure.
                bound = true;
                await AsyncPattern.FromAsync<VoidResult>(
                        callback => socket.BeginConnect(ep, callback, null),
                        result =>
                        {
                            socket.EndConnect(result);
                            return VoidResult.Value;
                        })
                    .WithCancellation(cancellationToken).ConfigureAwait(false);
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
                    ? StringHelper.Format("Unable to establish data connection to {0}.", ep)
                    : StringHelper.Format("Unable to bind socket for data connection to {0}.", ep);
                TraceException(ex, msg, LogLevel.Info, true);

                return null;
            }
        }

        private async Task<DataConnectionResult> EstablishActiveConnectionAsync(IPEndPoint ep,
            CancellationToken cancellationToken, bool secure)
        {
            var socket = await ConnectActiveSocketAsync(ep, cancellationToken).ConfigureAwait(false);
            if (socket == null)
            {
                return (DataConnectionResult)(UseCompatibleReplies(null)
                    ? s_dataConnectionFailedCompatibleReply
                    : s_dataConnectionFailedReply);
            }
            TraceInfo("Established data connection to {0} in active mode.", ep);

            return await EstablishConnection(socket, secure, cancellationToken).ConfigureAwait(false);
        }

        private async Task<DataConnectionResult> EstablishPassiveConnectionAsync(CancellationToken cancellationToken,
            bool secure)
        {
            var socket = await EstablishPassiveConnectionAsync(cancellationToken).ConfigureAwait(false);
            if (socket == null)
            {
                return (DataConnectionResult)(UseCompatibleReplies(null)
                    ? s_dataConnectionFailedCompatibleReply
                    : s_dataConnectionFailedReply);
            }

            var ep = socket.RemoteEndPoint as IPEndPoint;
            var trustedAddress = m_connection.RemoteEndPoint.Address;

            // In passive mode, a data connection is only accepted from the control connection's
            // client address, unless the settings allow other endpoints. The socket is closed
            // before the 425 reply is built.
            if (!ep.Address.Equals(trustedAddress) && !m_settings.AllowUntrustedActiveEndpoint)
            {
                try
                {
                    socket.Close();
                }
                catch
                {
                }

                TraceWarning("Rejecting data connection from {0} (only {1} is allowed).", ep.Address,
                    trustedAddress);

                var reply = new FtpReply();
                // This is a two-line 425 reply. The "425-" line is a continuation and the final
                // "425 " line ends the reply.
                reply.AddResponse("425-Rejecting data connection from {0} (only {1} is allowed).", ep.Address,
                    trustedAddress);
                reply.AddResponse("425 Closing data connection; transfer not started.");
                return (DataConnectionResult)reply;
            }

            TraceInfo("Established data connection to {0} in passive mode.", ep);

            return
                await EstablishConnection(socket, secure, cancellationToken).ConfigureAwait(false);
        }
    }
}
