/*
 * Reads the next FTP control command while watching a running data transfer, and shuts the session
 * down exactly once. ReadCommandAsync first settles a transfer that has already finished, then
 * starts a read and races it against the transfer task, so a finished transfer is handled before
 * the command is returned. It returns the command text, or null when the caller should stop
 * reading. CloseSessionAsync cancels sessionCancellation, waits with a time bound for the main
 * session task and any data work, and logs how each ended. It then disposes the timeout tracker,
 * closes the data and control connections and disposes the three cancellation sources.
 */
using Rebex;
using Rebex.Net.Servers.Ftp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace wstin
{
    internal partial class FtpSession : IServerSession, IDisposable, IChannelInfo, IOutgoingChannel
    {
        private async Task<string> ReadCommandAsync()
        {
            // A transfer that ended before this read is settled first, so its outcome is handled
            // before the code waits on the control channel. A false result from
            // CompleteTransferAsync ends reading with null.
            Task<TransferResult> transfer = dataState.TransferTask;
            if (transfer != null && transfer.IsCompleted)
            {
                if (!await CompleteTransferAsync().ConfigureAwait(false))
                {
                    return null;
                }
            }

            // The transfer task is fetched again after the completion step above rather than
            // reusing the earlier value, so the race below uses the task that is current now.
            Task<CommandReader.ReadResult> readTask = commandReader.ReadCommandAsync();
            transfer = dataState.TransferTask;
            if (transfer != null)
            {
                // WhenAny only waits for whichever task finishes first and does not throw for
                // either of them. The transfer is then checked by IsCompleted, and the read result
                // is taken further down.
                await Task.WhenAny(readTask, transfer).ConfigureAwait(false);

                if (transfer.IsCompleted)
                {
                    if (!await CompleteTransferAsync().ConfigureAwait(false))
                    {
                        // The pending read is cancelled and handed to TaskHelper.Forget so it is
                        // not left running after this method returns null.
                        controlCancellation.Cancel();
                        TaskHelper.Forget(readTask);
                        return null;
                    }
                }
            }

            // Reached when no transfer is running, or when a finished transfer was settled
            // successfully. The code then simply waits for the read to finish.
            CommandReader.ReadResult result = await readTask.ConfigureAwait(false);
            switch (result.Status)
            {
                case CommandReader.ReadStatus.Success:
                    return result.Command;

                // This status is acted on only when IsIdleTimeout(null) returns true. Otherwise it
                // is treated the same as a lost connection.
                case CommandReader.ReadStatus.Aborted:
                    if (!IsIdleTimeout(null))
                    {
                        goto case CommandReader.ReadStatus.EndOfStream;
                    }

                    // The control source is replaced by a new one linked to sessionCancellation.
                    // The 421 reply below then runs on a token that has not been cancelled, yet it
                    // still stops if the session is cancelled.
                    timeouts.ClearIdleTimeout();

                    CancellationTokenSource previous = controlCancellation;
                    controlCancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionCancellation.Token);
                    controlChannel.Cancellation = controlCancellation.Token;
                    // The old source is disposed only after controlChannel.Cancellation points at
                    // the new token.
                    previous.Dispose();

                    // The reply is sent and null is returned, so the caller stops reading commands
                    // after an idle timeout.
                    await TrySendResponseAsync("421 Closing session due to inactivity.").ConfigureAwait(false);
                    return null;

                case CommandReader.ReadStatus.EndOfStream:
                case CommandReader.ReadStatus.Error:
                    // With a transfer still running, controlCancellation is also cancelled, so
                    // work that uses the control token is asked to stop along with the lost
                    // connection.
                    if (dataState.TransferTask == null)
                    {
                        LogInfo("Control connection lost.");
                    }
                    else
                    {
                        LogInfo("Control connection lost during data transfer.");
                        controlCancellation.Cancel();
                    }

                    return null;

                case CommandReader.ReadStatus.LineTooLong:
                    // The client gets CommandTooLongReply, but reading still ends with null.
                    LogInfo("Unable to parse command (command too long).");
                    await TrySendResponseAsync(CommandTooLongReply).ConfigureAwait(false);
                    return null;

                default:
                    // The status is logged as four hex digits. For example, a status value of 5 is
                    // written as 0x0005.
                    LogError("Unknown command reader status (0x{0:X4}).", (int)result.Status);
                    return null;
            }
        }

        /// <summary>
        /// Shuts the session down once. The state change to Closing fails on repeat or concurrent
        /// calls, so only the first caller proceeds. The finally block always marks the session
        /// Closed and calls OnClosed.
        /// </summary>
        private async Task CloseSessionAsync(bool quick = false)
        {
            if (!TrySetState(FtpState.Closing))
            {
                return;
            }

            try
            {
                try
                {
                    LogDebug("Closing session.");
                    // The session source is cancelled first. This also cancels control sources
                    // made from it with CreateLinkedTokenSource, as in ReadCommandAsync, so
                    // running work is asked to stop before it is awaited.
                    sessionCancellation.Cancel();

                    var tasks = new List<Task>();
                    Task sessionTask = null;
                    Task firstTransferTask = null;
                    Task secondTransferTask = null;
                    Task waitTask = null;

                    // The main completion task is collected only while it is still running. The
                    // pending data connection and the transfer task are collected whenever they
                    // are set.
                    try
                    {
                        if (completionTask != null && !completionTask.IsCompleted)
                        {
                            sessionTask = completionTask;
                            tasks.Add(sessionTask);
                        }

                        if (dataState.PendingConnection != null)
                        {
                            firstTransferTask = dataState.PendingConnection;
                            tasks.Add(firstTransferTask ?? Task.CompletedTask);
                        }

                        if (dataState.TransferTask != null)
                        {
                            secondTransferTask = dataState.TransferTask;
                            tasks.Add(secondTransferTask ?? Task.CompletedTask);
                        }

                        // A single task is awaited directly, and several tasks are combined
                        // through Task.WhenAll. In both cases BoundedWait.WithTimeout bounds the wait with
                        // settings.taskWaitTimeout.
                        if (tasks.Count == 1)
                        {
                            waitTask = BoundedWait.WithTimeout(tasks[0], settings.taskWaitTimeout);
                        }
                        else if (tasks.Count > 0)
                        {
                            waitTask = BoundedWait.WithTimeout(Task.WhenAll(tasks), settings.taskWaitTimeout);
                        }
                    }
                    catch (Exception error)
                    {
                        LogFailure(
                            "An error occurred while preparing session to close: {0}",
                            error,
                            true);
                    }

                    // The bounded wait is awaited in its own try. A timeout or a failure of one of
                    // the tasks is only logged, and the shutdown goes on.
                    if (waitTask != null)
                    {
                        try
                        {
                            await waitTask.ConfigureAwait(false);
                        }
                        catch (Exception error)
                        {
                            // After a failed wait, each collected task that has completed is
                            // checked to tell cancellation from an error. The flag records whether
                            // any log entry already explains the failure. For example, if the
                            // transfer was canceled and the main task is still running, only "Data
                            // transfer task was canceled." is written.
                            bool handled = false;
                            if (sessionTask != null && sessionTask.IsCompleted)
                            {
                                if (sessionTask.IsCanceled)
                                {
                                    LogDebug("Main session task was canceled.");
                                }
                                else
                                {
                                    LogFailure(
                                        "Main session task ended with error: {0}",
                                        sessionTask.Exception,
                                        true);
                                }

                                handled = true;
                            }

                            if (firstTransferTask != null && firstTransferTask.IsCompleted)
                            {
                                if (firstTransferTask.IsCanceled)
                                {
                                    LogDebug("Data transfer task was canceled.");
                                }
                                else
                                {
                                    LogFailure(
                                        "Data transfer task ended with error: {0}",
                                        firstTransferTask.Exception,
                                        true);
                                }

                                handled = true;
                            }

                            if (secondTransferTask != null && secondTransferTask.IsCompleted)
                            {
                                if (secondTransferTask.IsCanceled)
                                {
                                    LogDebug("Data transfer task was canceled.");
                                }
                                else
                                {
                                    LogFailure(
                                        "Data transfer task ended with error: {0}",
                                        secondTransferTask.Exception,
                                        true);
                                }

                                handled = true;
                            }

                            // When no completed task explains the failure, a timeout is logged at
                            // Debug level only. It counts when the thrown error is a
                            // TimeoutException or when FtpExtensions.ContainsTimeout finds one
                            // inside the wait task's exception.
                            if (!handled && waitTask.IsFaulted)
                            {
                                if (error is TimeoutException || FtpExtensions.ContainsTimeout(waitTask.Exception))
                                {
                                    LogDebug("Waiting for session to stop timed out.");
                                    handled = true;
                                }
                            }

                            if (!handled)
                            {
                                // Any failure not explained above is logged with its error.
                                LogFailure(
                                    "An error occurred while waiting for session to stop: {0}",
                                    error,
                                    false);
                            }
                        }
                    }

                    // After this, TimeoutTracker.ScheduleTimer returns without re-arming the
                    // timer, so timeouts do not fire during the steps below.
                    timeouts.Dispose();

                    // The current data connection is closed first and the control connection
                    // second, with quick passed through to the control close.
                    await CloseCurrentDataConnectionAsync(true).ConfigureAwait(false);

                    await CloseControlConnectionAsync(quick).ConfigureAwait(false);

                    // Both fields are read again at this point. A pending connection or a transfer
                    // is discarded or aborted only if it is still set after the steps above.
                    if (dataState.PendingConnection != null)
                    {
                        await DiscardPendingDataConnectionAsync(true).ConfigureAwait(false);
                    }

                    if (dataState.TransferTask != null)
                    {
                        await AbortTransferAsync(true).ConfigureAwait(false);
                    }

                    // Each source is disposed in its own try, so a failure with one is logged at
                    // Debug level and does not skip the others.
                    try
                    {
                        dataCancellation.Dispose();
                    }
                    catch (Exception error)
                    {
                        LogException(
                            LogLevel.Debug,
                            "Unable to dispose CancellationTokenSource for data channel: {0}",
                            error,
                            true);
                    }

                    try
                    {
                        controlCancellation.Dispose();
                    }
                    catch (Exception error)
                    {
                        LogException(
                            LogLevel.Debug,
                            "Unable to dispose CancellationTokenSource for control channel: {0}",
                            error,
                            true);
                    }

                    try
                    {
                        sessionCancellation.Dispose();
                    }
                    catch (Exception error)
                    {
                        LogException(
                            LogLevel.Debug,
                            "Unable to dispose CancellationTokenSource for session: {0}",
                            error,
                            true);
                    }
                }
                catch (Exception error)
                {
                    // A failure anywhere in the shutdown steps is logged here. The finally block
                    // below still marks the session closed.
                    LogInfo(
                        "An error occurred while closing session: {0}",
                        error);
                }
            }
            finally
            {
                // Moving from Closing to Closed is the only change FtpSessionState allows once
                // Closing is set. OnClosed receives lastError, which may hold the reason the
                // session ended.
                TrySetState(FtpState.Closed);
                LogDebug("Session closed.");
                OnClosed(lastError);
            }
        }
    }
}
