using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Rebex;
using Rebex.IO;

namespace wstin
{
	/// <summary>
	/// Represents a session with one client.
	/// </summary>
	internal partial class ztlmo
	{
		#region commands for compatibility with previous FTP implementations

		internal async Task StatAsync(string pathname)
		{
			// While a transfer is active, the only thing reported is the progress of that
			// transfer.
			if (sessionState.TransferStatus != DataTransferStatus.NoTransfer)
			{
				// STAT command during data transfer, pathname not allowed
				if (string.IsNullOrEmpty(pathname) == false)
				{
					await SendReplyAsync("501 'STAT' arguments not allowed during data transfer.").ConfigureAwait(false);
					return;
				}

				// format reply
				FtpChannel dataChannel = sessionState.DataChannel;
				if (dataChannel == null)
				{
					throw new InvalidOperationException("Data transfer does not have associated channel.");
				}

				outputMessage.Reset();

				switch (sessionState.TransferStatus)
				{
					case DataTransferStatus.ListingInProgress:
						outputMessage.WriteLine("212-Listing progress:");
						outputMessage.WriteLineFormat(" Listing: {0}", sessionState.Item);
						outputMessage.WriteLineFormat(" Items processed: {0}", sessionState.ProcessedItems);
						outputMessage.WriteLineFormat(" Bytes sent: {0}", dataChannel.TotalBytesSent);
						outputMessage.WriteLine("212 End.");
						break;
					case DataTransferStatus.UploadInProgress:
						outputMessage.WriteLine("213-File upload progress:");
						outputMessage.WriteLineFormat(" File: {0}", sessionState.Item);
						outputMessage.WriteLineFormat(" Bytes received: {0}", dataChannel.TotalBytesReceived);
						outputMessage.WriteLine("213 End.");
						break;
					case DataTransferStatus.DownloadInProgress:
						outputMessage.WriteLine("213-File download progress:");
						outputMessage.WriteLineFormat(" File: {0}", sessionState.Item);
						outputMessage.WriteLineFormat(" Bytes sent: {0}", dataChannel.TotalBytesSent);
						outputMessage.WriteLine("213 End.");
						break;
					default:
						throw new InvalidOperationException("Unexpected transfer kind.");
				}

				// send the response to control connection
				await SendResponseAsync(outputMessage).ConfigureAwait(false);
				return;
			}

			if (string.IsNullOrEmpty(pathname) == true)
			{
				// no data transfer, no parameters

				outputMessage.Reset();

				outputMessage.WriteLine("211-Server status:");
				outputMessage.WriteLineFormat(" MLST: {0}", MlstFacts.Format(sessionState.SupportedFacts));
				outputMessage.WriteLineFormat(" TYPE: {0}", ServerIO.DataTypeToString(sessionState.DataType));
				outputMessage.WriteLineFormat(" MODE: {0}", ServerIO.StreamModeToString(sessionState.StreamMode));
				outputMessage.WriteLineFormat(" REST: {0}", sessionState.RestartOffset);
				outputMessage.WriteLine(" PBSZ: 0");
				// PROT is reported as 'P' when data is protected and 'C' otherwise.
				outputMessage.WriteLineFormat(" PROT: {0}", (sessionState.ProtectData ? 'P' : 'C'));
				outputMessage.WriteLine("211 End.");

				// send the response to control connection
				await SendResponseAsync(outputMessage).ConfigureAwait(false);
				return;
			}

			// no data transfer, pathname parameter specified

			string name = CombinePath(currentDirectory, pathname);
			FtpServerItem found = fileSystem.GetItem(name);
			if (found == null)
			{
				await SendReplyAsync(Msg550FileNotFound).ConfigureAwait(false);
				return;
			}

			// Exactly one of item and source is set: source for a directory, item for anything
			// else.
			FtpServerItem item = null;
			FtpDirectorySource source = null;
			bool closeSource = true;
			try
			{
				if (found.ItemType == ItemType.Directory)
				{
					source = fileSystem.List(name, null);
				}
				else
				{
					item = found;
				}

				// format reply
				outputMessage.Reset();
				outputMessage.WriteLineFormat("212-Status of {0}:", name);
				outputMessage.WriteLine("212 End.");

				// listing is sent over control connection
				Task<FtpCommandResult> listing = SendListingAsync(controlChannel, ListType.StdPlusFileName, source, item, null, outputMessage);
				// Ownership of the source passes to the listing task once it exists, because that
				// task closes the source in its own finally block. Clearing the flag before
				// awaiting stops the finally below from closing it a second time.
				closeSource = false;
				await listing.ConfigureAwait(false);
			}
			finally
			{
				if (closeSource)
				{
					CloseSourceWithoutExceptions(source, false);
				}
			}
		}

		internal async Task ListAsync(string pathname, ListType listType)
		{
			FtpServerItem item = null;
			FtpDirectorySource source = null;
			Regex filter = null;
			bool transferStarted = false;
			try
			{
				bool credentialsValid = await EnsureFileSystemCredentialsValidAsync(true).ConfigureAwait(false);
				if (credentialsValid == false)
				{
					return;
				}

				// resolve pathname
				string name;
				if (listType == ListType.Mlst)
				{
					// MLSD takes the whole argument as a path, so no list options or filter are
					// parsed for it.
					name = CombinePath(currentDirectory, pathname);
				}
				else if (ListArguments.TryParse(commandParser, pathname, out name, out filter))
				{
					// When the parsed name is empty, the listing falls back to the current
					// directory.
					name = string.IsNullOrEmpty(name) ? currentDirectory : CombinePath(currentDirectory, name);
				}
				else
				{
					await SendReplyAsync(Msg501SyntaxError).ConfigureAwait(false);
					return;
				}

				FtpServerItem found = fileSystem.GetItem(name);
				// Only files and directories can be listed. A file is rejected for MLSD unless the
				// compatibility setting allows it.
				if (found == null
					|| (found.ItemType != ItemType.Directory && found.ItemType != ItemType.File)
					|| (found.ItemType == ItemType.File && listType == ListType.Mlst && !compatibility.AllowMlsdOnFiles))
				{
					await SendReplyAsync("550 No such directory.").ConfigureAwait(false);
					return;
				}

				if (found.ItemType == ItemType.Directory)
				{
					source = fileSystem.List(name, null);
				}
				else
				{
					item = found;
				}

				bool channelPrepared = await PrepareDataChannelAsync().ConfigureAwait(false);
				if (channelPrepared == false)
				{
					return;
				}

				FtpChannel dataChannel = await OpenDataChannelAsync().ConfigureAwait(false);
				if (dataChannel != null)
				{
					sessionState.StartTransfer(DataTransferStatus.ListingInProgress, SendListingAsync(dataChannel, listType, source, item, filter, null), name);
					// Once the transfer is started, the listing task owns both the source and the
					// data channel, so the finally block leaves them open.
					transferStarted = true;
				}
			}
			finally
			{
				if (!transferStarted)
				{
					// Reached on every early return or exception before the transfer starts. It
					// releases the directory source, which may be null when a single file was
					// found, and the data channel opened so far.
					CloseSourceWithoutExceptions(source, transferStarted);
					await CloseDataChannelAsync().ConfigureAwait(false);
				}
			}
		}

		private async Task<FtpCommandResult> SendListingAsync(FtpChannel channel, ListType listType, FtpDirectorySource source, FtpServerItem item, Regex filter, FtpMessageFormatter extraLines)
		{
			bool onControlChannel = channel == controlChannel;
			bool completed = false;
			try
			{
				// The caller's two lines are used as a header and a footer around the entries, so
				// exactly two are required. On the control channel they become the opening and
				// closing lines of the multi-line reply.
				if (extraLines != null && extraLines.LineCount != 2)
				{
					throw new InvalidOperationException("Unexpected number of response extra lines.");
				}

				if (!onControlChannel)
				{
					ServerIO.Log(channel.Log, "Data transfer started.");
				}

				OutputBuffer buffer = new OutputBuffer(channel, dataListFormatting.BufferSize);
				DateTime now = DateTime.Now;
				FtpMessageFormatter formatter = CreateMessageFormatter();
				StringBuilder entryBuilder = new StringBuilder();

				if (extraLines != null)
				{
					formatter.WriteLine(extraLines[0]);
				}

				FtpServerItem entry = source == null ? item : source.Read();
				while (entry != null)
				{
					// The "." and ".." entries are never listed. The filter, when one is given,
					// applies only to names that get past this check.
					if (entry.Name != "." && entry.Name != ".." && (filter == null || filter.IsMatch(entry.Name)))
					{
						switch (listType)
						{
							case ListType.StdPlusFileName:
								formatter.WriteLine(ServerIO.FormatLongEntry(entry, now, timeZone, onControlChannel, entryBuilder));
								break;
							case ListType.Mlst:
								formatter.WriteLine(ServerIO.FormatMlstEntry(entry, sessionState.SupportedFacts, onControlChannel, entryBuilder));
								break;
							case ListType.Names:
								if (ListingNames.IsPlain(entry.Name))
								{
									// On the control channel each entry line is indented by a
									// space so that it cannot be read as a reply code line.
									formatter.WriteLine(onControlChannel ? string.Concat(" ", entry.Name) : entry.Name);
								}
								else
								{
									// Names that fail the plain-name check are written in the
									// compact entry form instead of as a bare name.
									formatter.WriteLine(ServerIO.FormatCompactEntry(entry, onControlChannel, entryBuilder));
								}
								break;
							default:
								throw new Rebex.Net.Servers.Ftp.FtpSessionException("Unsupported listing type.", true);
						}

						sessionState.ProcessedItems++;

						// Output is flushed in chunks once the threshold is reached, so a large
						// directory is never held in memory all at once. The formatter is reset
						// only after its contents have been copied out.
						if (formatter.TotalLength >= ListingFlushThreshold)
						{
							await buffer.CopyFromAsync(formatter, !onControlChannel).ConfigureAwait(false);
							formatter.Reset();
						}
					}

					// A single item has no source to read from, so the loop runs exactly once for
					// it.
					entry = source == null ? null : source.Read();
				}

				if (extraLines != null)
				{
					formatter.WriteLine(extraLines[1]);
				}

				if (formatter.TotalLength > 0)
				{
					await buffer.CopyFromAsync(formatter, !onControlChannel).ConfigureAwait(false);
				}

				FtpCommandResult result;
				if (onControlChannel)
				{
					// The control-channel listing already contains its own final reply line, so no
					// separate reply is sent.
					result = FtpCommandResult.SuccessNoReply;
				}
				else
				{
					result = await channel.WaitForSentAsync(true).ConfigureAwait(false);
				}

				completed = true;
				return result;
			}
			finally
			{
				// The source is closed on both success and failure, and the flag tells the close
				// helper which of the two happened.
				CloseSourceWithoutExceptions(source, completed);
			}
		}

		internal async Task RetrieveAsync(string pathname)
		{
			ServerStream itemStream = null;
			bool transferStarted = false;
			try
			{
				bool credentialsValid = await EnsureFileSystemCredentialsValidAsync(false).ConfigureAwait(false);
				if (credentialsValid == false)
				{
					return;
				}

				// open file in filesystem to read
				string name = CombinePath(currentDirectory, pathname);
				itemStream = fileSystem.OpenFile(name, FileOpenMode.Open, FileOpenAccess.Read);
				// The restart offset is applied before the data channel opens, so a failed seek
				// aborts the command before any connection is made.
				if (sessionState.RestartOffset > 0)
				{
					itemStream.Seek(SeekPosition.Begin, sessionState.RestartOffset);
				}

				bool channelPrepared = await PrepareDataChannelAsync().ConfigureAwait(false);
				if (channelPrepared == false)
				{
					return;
				}

				FtpChannel dataChannel = await OpenDataChannelAsync().ConfigureAwait(false);
				if (dataChannel != null)
				{
					// The started task takes over the stream and closes it when the transfer ends.
					sessionState.StartTransfer(DataTransferStatus.DownloadInProgress, SendFileAsync(dataChannel, itemStream), name);
					transferStarted = true;
				}
			}
			finally
			{
				if (!transferStarted)
				{
					CloseStreamWithoutExceptions(itemStream, transferStarted);
					await CloseDataChannelAsync().ConfigureAwait(false);
				}
			}
		}

		private async Task<FtpCommandResult> SendFileAsync(FtpChannel channel, ServerStream itemStream)
		{
			bool completed = false;
			try
			{
				ServerIO.Log(channel.Log, "Data transfer started.");

				long bytesSinceReport = 0L;
				// Progress is logged at most once per 60000 clock ticks, and only when debug
				// logging is enabled. nextReport moves forward by a fixed step, so after a long
				// pause several later checks may fire in quick succession.
				long nextReport = Clock.TickCount + 60000L;
				ArraySegment<byte> buffer = GetSendBuffer(CopyBufferSize);

				int bytesRead;
				while ((bytesRead = itemStream.Read(buffer.Array, 0, buffer.Count)) > 0)
				{
					await channel.AddToSendBufferAsync(Segments.Take(buffer, bytesRead)).ConfigureAwait(false);

					bytesSinceReport += bytesRead;
					if (Tracing.IsEnabled(channel.Log, LogLevel.Debug) && Clock.TickCount > nextReport)
					{
						// The first number is the bytes sent since the last report; the total
						// comes from the channel's own counter.
						ServerIO.LogDebug(channel.Log, "...{0} bytes transferred (total: {1})...", bytesSinceReport, channel.TotalBytesSent);
						bytesSinceReport = 0L;
						nextReport += 60000L;
					}
				}

				ServerIO.LogInfo(channel.Log, "Total bytes transferred: {0}.", channel.TotalBytesSent);

				FtpCommandResult result = await channel.WaitForSentAsync(true).ConfigureAwait(false);
				completed = true;
				return result;
			}
			finally
			{
				// The stream is closed in every case; the completed flag separates a normal close
				// from one after a failure.
				CloseStreamWithoutExceptions(itemStream, completed);
			}
		}

		#endregion
	}
}
