/*
 * Runs the FTP status and transfer commands. STAT answers on the control connection with transfer
 * progress, session settings, or a listing of one path. LIST, MLSD, NLST, RETR, STOR and APPE each
 * resolve a path, check it in the file system, prepare and open a data channel, and then pass a
 * running task (SendListingAsync, SendFileAsync or ReceiveFileAsync) to dataState.StartTransfer. A
 * command method closes its directory or stream and the data channel itself only when no transfer
 * was started. Once a transfer starts, the task that received the resource closes it in its own
 * finally. The methods share dataState, outputMessage, currentDirectory and fileSystem with the
 * rest of the session.
 */
using System;
using System.IO;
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
	internal partial class FtpSession
	{
		#region commands for compatibility with previous FTP implementations

		// STAT
		internal async Task StatAsync(string command, string pathname)
		{
			// An active transfer kind switches STAT to a progress report. The kind is set by
			// dataState.StartTransfer in the command methods below.
			if (dataState.TransferKind != TransferKind.None)
			{
				// STAT command during data transfer, pathname not allowed
				if (string.IsNullOrEmpty(pathname) == false)
				{
					await SendReplyAsync("501 '{0}' arguments not allowed during data transfer.", command).ConfigureAwait(false);
					return;
				}

				// format reply
				FtpChannel dataChannel = dataState.DataChannel;
				// An active transfer with no channel is treated as an inconsistent state and
				// thrown, not answered.
				if (dataChannel == null)
				{
					throw new InvalidOperationException("Data transfer does not have associated channel.");
				}

				// outputMessage is shared by the session's commands, so it is cleared before this
				// multi-line reply is built.
				outputMessage.Clear();

				switch (dataState.TransferKind)
				{
					case TransferKind.List:
						outputMessage.Add("212-Listing progress:");
						outputMessage.AddFormat(" Listing: {0}", dataState.Item);
						// TransferCounter is incremented by SendListingAsync only for entries that
						// were actually written, so dot entries and filtered-out names are not
						// counted.
						outputMessage.AddFormat(" Items processed: {0}", dataState.TransferCounter);
						outputMessage.AddFormat(" Bytes sent: {0}", dataChannel.BytesSent);
						outputMessage.Add("212 End.");
						break;
					case TransferKind.Upload:
						outputMessage.Add("213-File upload progress:");
						outputMessage.AddFormat(" File: {0}", dataState.Item);
						// Uploads report bytes received on the data channel and downloads report
						// bytes sent.
						outputMessage.AddFormat(" Bytes received: {0}", dataChannel.BytesReceived);
						outputMessage.Add("213 End.");
						break;
					case TransferKind.Download:
						outputMessage.Add("213-File download progress:");
						outputMessage.AddFormat(" File: {0}", dataState.Item);
						outputMessage.AddFormat(" Bytes sent: {0}", dataChannel.BytesSent);
						outputMessage.Add("213 End.");
						break;
					// TransferKind.None cannot reach this switch because of the check above, so
					// only an unknown kind throws.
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

				outputMessage.Clear();

				// With no transfer and no argument, STAT reports the current MLST facts, TYPE,
				// MODE and REST offset. PBSZ is reported as 0, and PROT is reported as P when
				// dataState.IsProtected is set, otherwise C.
				outputMessage.Add("211-Server status:");
				outputMessage.AddFormat(" MLST: {0}", MlstFacts.FormatFacts(dataState.RequestedFacts));
				outputMessage.AddFormat(" TYPE: {0}", FtpExtensions.ToTypeString(dataState.TransferType));
				outputMessage.AddFormat(" MODE: {0}", FtpExtensions.ToModeString(dataState.TransferMode));
				outputMessage.AddFormat(" REST: {0}", dataState.RestartOffset);
				outputMessage.Add(" PBSZ: 0");
				outputMessage.AddFormat(" PROT: {0}", (dataState.IsProtected ? 'P' : 'C'));
				outputMessage.Add("211 End.");

				// send the response to control connection
				await SendResponseAsync(outputMessage).ConfigureAwait(false);
				return;
			}

			// no data transfer, pathname parameter specified

			string name = ResolvePath(currentDirectory, pathname);
			ItemInfo found = fileSystem.GetItemInfo(name);
			if (found == null)
			{
				await SendResponseAsync(NoSuchFileReply).ConfigureAwait(false);
				return;
			}

			// Directories are listed through a loaded directory and files through their single
			// item. closeSource starts true so the directory is closed if anything throws before
			// the listing task takes it.
			ItemInfo item = null;
			IpocDirectory source = null;
			bool closeSource = true;
			try
			{
				if (found.Type == ItemType.Directory)
				{
					source = fileSystem.LoadDirectory(name);
				}
				else
				{
					item = found;
				}

				// format reply
				outputMessage.Clear();
				// These two lines become the header and footer that SendListingAsync places around
				// the entries. That method requires exactly two lines.
				outputMessage.AddFormat("212-Status of {0}:", name);
				outputMessage.Add("212 End.");

				// listing is sent over control connection
				Task<TransferResult> listing = SendListingAsync(controlChannel, ListingKind.List, source, item, null, outputMessage);
				// The listing task now owns source and closes it in its own finally, so it must
				// not be closed here as well.
				closeSource = false;
				await listing.ConfigureAwait(false);
			}
			finally
			{
				if (closeSource)
				{
					CloseDirectory(source, false);
				}
			}
		}

		// LIST / MLSD / NLST
		internal async Task ListAsync(string command, string pathname, ListingKind listType)
		{
			ItemInfo item = null;
			IpocDirectory source = null;
			Regex filter = null;
			bool transferStarted = false;
			try
			{
				// An early return still goes through the finally, which calls
				// CloseDataChannelAsync because no transfer started.
				bool credentialsValid = await EnsureFileSystemCredentialsValidAsync(true).ConfigureAwait(false);
				if (credentialsValid == false)
				{
					return;
				}

				// resolve pathname
				string name;
				// MLSD takes the argument as a plain path, while LIST and NLST also accept options
				// and glob patterns.
				if (listType == ListingKind.Mlsd)
				{
					name = ResolvePath(currentDirectory, pathname);
				}
				else
				{
					// Options such as "-la", which clients put before the path of LIST and NLST,
					// are skipped.
					string path = pathname.Trim();
					// Each leading option word is dropped. For example, "-l -a pub" becomes "-a
					// pub" and then "pub", while "-la" alone becomes empty and lists the current
					// directory.
					while (path.StartsWith("-", StringComparison.Ordinal))
					{
						int space = path.IndexOf(' ');
						path = space < 0 ? string.Empty : path.Substring(space + 1).TrimStart();
					}

					// On success this yields a name and, for a pattern, a filter Regex that
					// SendListingAsync applies to entry names. A false result is answered with
					// InvalidArgumentReply.
					if (FtpUtil.ParseGlobPath(pathSemantics, path, out name, out filter))
					{
						// When the parsed name is empty, the listing falls back to the current
						// directory, or to the root for a pattern such as "/*.txt".
						if (string.IsNullOrEmpty(name))
						{
							name = (filter != null && path.Length > 0 && (path[0] == pathSemantics.DirectorySeparator || path[0] == pathSemantics.AltDirectorySeparator)) ? ResolvePath(currentDirectory, path.Substring(0, 1)) : currentDirectory;
						}
						else
						{
							name = ResolvePath(currentDirectory, name);
						}
					}
					else
					{
						await SendResponseAsync(InvalidArgumentReply).ConfigureAwait(false);
						return;
					}
				}

				ItemInfo found = fileSystem.GetItemInfo(name);
				// Only files and directories can be listed. A file is rejected for MLSD.
				if (found == null
					|| (found.Type != ItemType.Directory && found.Type != ItemType.File)
					|| (found.Type == ItemType.File && listType == ListingKind.Mlsd))
				{
					await SendResponseAsync("550 No such directory.").ConfigureAwait(false);
					return;
				}

				// LIST or NLST of a file lists just that one item.
				if (found.Type == ItemType.Directory)
				{
					source = fileSystem.LoadDirectory(name);
				}
				else
				{
					item = found;
				}

				// The data channel is prepared only after the path checks, so a missing path gets
				// its 550 reply without any data connection being set up.
				bool channelPrepared = await PrepareDataChannelAsync().ConfigureAwait(false);
				if (channelPrepared == false)
				{
					return;
				}

				FtpChannel dataChannel = await OpenDataChannelAsync().ConfigureAwait(false);
				// When OpenDataChannelAsync returns null, transferStarted stays false and the
				// finally releases the directory and the channel. The name passed here is what
				// STAT later reports as the item being listed.
				if (dataChannel != null)
				{
					dataState.StartTransfer(TransferKind.List, SendListingAsync(dataChannel, listType, source, item, filter, null), name);
					timeouts.StartTransfer();
					transferStarted = true;
				}
			}
			finally
			{
				if (!transferStarted)
				{
					CloseDirectory(source, transferStarted);
					await CloseDataChannelAsync().ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Builds listing lines into a reply buffer and writes them in chunks. On the control
		/// channel it uses the session's responseWriter, and on a data channel it uses a new writer
		/// with the same encoding. The item is used only when source is null.
		/// </summary>
		private async Task<TransferResult> SendListingAsync(FtpChannel channel, ListingKind listType, IpocDirectory source, ItemInfo item, Regex filter, FtpReply extraLines)
		{
			// This flag changes the line format: it is passed to every entry formatter, and it
			// adds a leading space to plain NLST names.
			bool onControlChannel = channel == controlChannel;
			bool completed = false;
			try
			{
				if (extraLines != null && extraLines.Count != 2)
				{
					throw new InvalidOperationException("Unexpected number of response extra lines.");
				}

				if (!onControlChannel)
				{
					FtpExtensions.LogDebug(channel.Logger, "Data transfer started.");
				}

				ResponseWriter writer = onControlChannel ? responseWriter : new ResponseWriter(channel, responseWriter.Encoding);
				// The time is taken once and passed to every ToLsLine call, so all entries are
				// compared against the same moment.
				DateTime now = DateTime.Now;
				FtpReply formatter = GetReplyBuilder();
				StringBuilder entryBuilder = new StringBuilder();

				if (extraLines != null)
				{
					formatter.Add(extraLines[0]);
				}

				// With no directory, the single item is handled once. The read at the end of the
				// loop then yields null and ends it.
				ItemInfo entry = source == null ? item : source.Read();
				while (entry != null)
				{
					// The "." and ".." entries are always skipped, and the filter is matched
					// against the entry name only.
					if (entry.Name != "." && entry.Name != ".." && (filter == null || filter.IsMatch(entry.Name)))
					{
						switch (listType)
						{
							case ListingKind.List:
								formatter.Add(entry.ToLsLine(now, userContext, onControlChannel, entryBuilder));
								break;
							case ListingKind.Mlsd:
								formatter.Add(entry.ToMlsxLine(dataState.RequestedFacts, onControlChannel, entryBuilder));
								break;
							case ListingKind.Nlst:
								if (ListingFormat.IsPlain(entry.Name))
								{
									formatter.Add(onControlChannel ? string.Concat(" ", entry.Name) : entry.Name);
								}
								else
								{
									// Names that fail the plain-name check are written in the
									// quoted name form instead of as a bare name.
									formatter.Add(entry.ToNameListLine(onControlChannel, entryBuilder));
								}
								break;
							default:
								throw new Rebex.Net.Servers.Ftp.FtpSessionException("Unsupported listing type.", true);
						}

						dataState.TransferCounter++;

						// Lines accumulate until TotalLength reaches SmallBufferSize. They are
						// then written and cleared, so a large directory is sent in chunks rather
						// than built whole.
						if (formatter.TotalLength >= SmallBufferSize)
						{
							await writer.WriteReplyAsync(formatter, !onControlChannel).ConfigureAwait(false);
							formatter.Clear();
						}
					}

					entry = source == null ? null : source.Read();
				}

				if (extraLines != null)
				{
					formatter.Add(extraLines[1]);
				}

				// This writes the remaining lines, including the footer. An empty listing on a
				// data channel writes nothing before shutdown.
				if (formatter.TotalLength > 0)
				{
					await writer.WriteReplyAsync(formatter, !onControlChannel).ConfigureAwait(false);
				}

				TransferResult result;
				// The control channel stays open after the listing, so only a data channel is shut
				// down. Its result becomes the transfer result.
				if (onControlChannel)
				{
					result = TransferResult.Success;
				}
				else
				{
					result = await channel.ShutdownAsync(true).ConfigureAwait(false);
				}

				completed = true;
				return result;
			}
			finally
			{
				// completed stays false when an exception escapes, and it is passed to
				// CloseDirectory.
				CloseDirectory(source, completed);
			}
		}

		// RETR
		internal async Task RetrAsync(string pathname)
		{
			VirtualFileStream itemStream = null;
			bool transferStarted = false;
			try
			{
				bool credentialsValid = await EnsureFileSystemCredentialsValidAsync(false).ConfigureAwait(false);
				if (credentialsValid == false)
				{
					return;
				}

				// open file in filesystem to read
				string name = ResolvePath(currentDirectory, pathname);
				ItemInfo found = fileSystem.GetItemInfo(name);
				if (found == null || found.Type != ItemType.File)
				{
					await SendResponseAsync(NoSuchFileReply).ConfigureAwait(false);
					return;
				}

				// The file is opened before the data channel so that a missing or unreadable file
				// fails first. A REST offset of 1000 makes the download start at the 1001st byte.
				itemStream = fileSystem.OpenFileStream(name, VirtualFileMode.Open, ItemPermission.Read);
				if (dataState.RestartOffset > 0)
				{
					itemStream.Seek(dataState.RestartOffset, SeekOrigin.Begin);
				}

				bool channelPrepared = await PrepareDataChannelAsync().ConfigureAwait(false);
				if (channelPrepared == false)
				{
					return;
				}

				FtpChannel dataChannel = await OpenDataChannelAsync().ConfigureAwait(false);
				if (dataChannel != null)
				{
					// From here SendFileAsync owns itemStream and closes it when the transfer
					// ends.
					dataState.StartTransfer(TransferKind.Download, SendFileAsync(dataChannel, itemStream), name);
					timeouts.StartTransfer();
					transferStarted = true;
				}
			}
			finally
			{
				if (!transferStarted)
				{
					CloseFile(itemStream, transferStarted);
					await CloseDataChannelAsync().ConfigureAwait(false);
				}
			}
		}

		private async Task<TransferResult> SendFileAsync(FtpChannel channel, VirtualFileStream itemStream)
		{
			bool completed = false;
			try
			{
				FtpExtensions.LogDebug(channel.Logger, "Data transfer started.");

				long bytesSinceReport = 0L;
				// Progress is logged at most about once a minute, and only at Debug level. The
				// deadline advances by 60000 ms from the previous deadline, not from the current
				// time: reports fall due after start+60 s, then start+120 s, and so on.
				long nextReport = Environment.TickCount64 + 60000L;
				ArraySegment<byte> buffer = GetBuffer(LargeBufferSize);

				int bytesRead;
				// A read of zero marks end of file. Only the bytesRead bytes that were filled are
				// sent from the buffer.
				while ((bytesRead = itemStream.Read(buffer.Array, buffer.Offset, buffer.Count)) > 0)
				{
					await channel.SendAsync(buffer.Slice(0, bytesRead)).ConfigureAwait(false);

					bytesSinceReport += bytesRead;
					if (LogUtil.IsEnabled(channel.Logger, LogLevel.Debug) && Environment.TickCount64 > nextReport)
					{
						// The first number counts bytes since the last report, and the second is
						// the channel's running total.
						FtpExtensions.LogDebug(channel.Logger, "...{0} bytes transferred (total: {1})...", bytesSinceReport, channel.BytesSent);
						bytesSinceReport = 0L;
						nextReport += 60000L;
					}
				}

				FtpExtensions.LogInfo(channel.Logger, "Total bytes transferred: {0}.", channel.BytesSent);

				// The shutdown result is what the awaited transfer task returns.
				TransferResult result = await channel.ShutdownAsync(true).ConfigureAwait(false);
				completed = true;
				return result;
			}
			finally
			{
				CloseFile(itemStream, completed);
			}
		}

		// STOR / APPE
		internal async Task StorAsync(string command, string pathname, bool append)
		{
			VirtualFileStream itemStream = null;
			bool transferStarted = false;
			try
			{
				bool credentialsValid = await EnsureFileSystemCredentialsValidAsync(false).ConfigureAwait(false);
				if (credentialsValid == false)
				{
					return;
				}

				// APPE always writes at the end of the file, so combining it with a REST offset is
				// refused.
				if (dataState.RestartOffset > 0 && append)
				{
					await SendReplyAsync("501 Command '{0}' not allowed with 'REST'.", command).ConfigureAwait(false);
					return;
				}

				string name = ResolvePath(currentDirectory, pathname);
				ItemInfo found = fileSystem.GetItemInfo(name);
				if (found != null && found.Type == ItemType.Directory)
				{
					FtpReply reply = GetReplyBuilder();
					reply.AddFormat("550-Cannot store \"{0}\" file.", FtpExtensions.EscapePath(pathname));
					reply.AddFormat("550 Directory \"{0}\" already exists.", FtpExtensions.EscapePath(name));
					await SendResponseAsync(reply).ConfigureAwait(false);
					return;
				}

				// Append and resumed stores open the existing file; a plain store creates or
				// truncates it. A nonzero REST offset decides between them.
				itemStream = fileSystem.OpenFileStream(name, (append || dataState.RestartOffset > 0) ? VirtualFileMode.OpenOrCreate : VirtualFileMode.Create, ItemPermission.Write);
				// APPE writes after the current end. STOR after REST 500 keeps the existing file,
				// because it is opened without truncation, and overwrites it from byte 500 onward.
				if (append)
				{
					itemStream.Seek(0L, SeekOrigin.End);
				}
				else if (dataState.RestartOffset > 0)
				{
					itemStream.Seek(dataState.RestartOffset, SeekOrigin.Begin);
				}

				bool channelPrepared = await PrepareDataChannelAsync().ConfigureAwait(false);
				if (channelPrepared == false)
				{
					return;
				}

				FtpChannel dataChannel = await OpenDataChannelAsync().ConfigureAwait(false);
				if (dataChannel != null)
				{
					// ReceiveFileAsync now owns itemStream and closes it when the upload ends.
					dataState.StartTransfer(TransferKind.Upload, ReceiveFileAsync(dataChannel, itemStream), name);
					timeouts.StartTransfer();
					transferStarted = true;
				}
			}
			finally
			{
				if (!transferStarted)
				{
					CloseFile(itemStream, transferStarted);
					await CloseDataChannelAsync().ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Receives the data connection's bytes into the file until the client closes its side.
		/// </summary>
		private async Task<TransferResult> ReceiveFileAsync(FtpChannel channel, VirtualFileStream itemStream)
		{
			bool completed = false;
			try
			{
				FtpExtensions.LogDebug(channel.Logger, "Data transfer started.");

				long bytesSinceReport = 0L;
				long nextReport = Environment.TickCount64 + 60000L;
				ArraySegment<byte> buffer = GetBuffer(LargeBufferSize);

				// A read of zero means the client has closed its side: the upload is complete.
				int bytesReceived;
				while ((bytesReceived = await channel.ReceiveAsync(buffer).ConfigureAwait(false)) > 0)
				{
					// Only the bytes received in this read are written, starting at the buffer's
					// offset.
					itemStream.Write(buffer.Array, buffer.Offset, bytesReceived);

					bytesSinceReport += bytesReceived;
					if (LogUtil.IsEnabled(channel.Logger, LogLevel.Debug) && Environment.TickCount64 > nextReport)
					{
						FtpExtensions.LogDebug(channel.Logger, "...{0} bytes transferred (total: {1})...", bytesSinceReport, channel.BytesReceived);
						bytesSinceReport = 0L;
						nextReport += 60000L;
					}
				}

				// The stream is flushed before the data channel is shut down, so a failed flush
				// throws before the transfer reports success.
				itemStream.Flush();
				FtpExtensions.LogInfo(channel.Logger, "Total bytes transferred: {0}.", channel.BytesReceived);

				TransferResult result = await channel.ShutdownAsync(true).ConfigureAwait(false);
				completed = true;
				return result;
			}
			finally
			{
				// The file is closed before the transfer task ends, so the 226 reply only follows
				// once everything received is on disk.
				CloseFile(itemStream, completed);
			}
		}

		#endregion
	}
}
