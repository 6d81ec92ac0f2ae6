using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rebex;

namespace wstin
{
	/// <summary>
	/// Reads CRLF-terminated commands from the control channel into a fixed 2048-byte buffer and
	/// keeps any surplus bytes for the next call. With password hiding on, PASS is logged masked.
	/// </summary>
	internal class CommandReader
	{
		/// <summary>
		/// Outcome of one read: a line (Success), a line over the limit (LineTooLong), end of
		/// stream (EndOfStream), a failed read (Error) or a canceled or timed-out read (Aborted).
		/// </summary>
		public enum ReadStatus
		{
			Success = 0,
			LineTooLong = 1,
			EndOfStream = 2,
			Error = 3,
			Aborted = 4
		}

		/// <summary>
		/// Status of a read and, on success, the command line without its CRLF.
		/// </summary>
		public struct ReadResult
		{
			public CommandReader.ReadStatus Status;

			public string Command;

			public ReadResult(string command)
				: this()
			{
				this.Status = ReadStatus.Success;
				this.Command = command;
			}

			public static ReadResult FromStatus(CommandReader.ReadStatus status)
			{
				return new CommandReader.ReadResult
				{
					Status = status
				};
			}
		}

		private const int BufferSize = 2048;

		private readonly FtpChannel channel;

		private readonly ArraySegment<byte> buffer;

		private readonly bool hidePassword;

		private int bufferedCount;

		private Encoding encoding;

		private bool isClosed;

		public Encoding Encoding
		{
			get
			{
				return this.encoding;
			}
			set
			{
				this.encoding = value;
			}
		}

		public IObjectLogWriter Log
		{
			get
			{
				return this.channel.Logger;
			}
		}

		public bool IsClosed
		{
			get
			{
				return this.isClosed;
			}
			private set
			{
				this.isClosed = value;
			}
		}

		public CommandReader(FtpChannel channel, Encoding encoding, bool hidePassword)
		{
			this.channel = channel;
			this.Encoding = encoding;
			this.buffer = new ArraySegment<byte>(new byte[BufferSize]);
			this.hidePassword = hidePassword;
		}

		private void LogCommand(string command)
		{
			if (LogUtil.IsEnabled(this.Log, LogLevel.Debug))
			{
				// With password hiding on, a PASS command is logged with a masked argument instead
				// of the real password.
				if (this.hidePassword && command.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase))
				{
					FtpExtensions.LogDebugInArea(this.Log, "Command", "PASS **********");
					return;
				}
				FtpExtensions.LogDebugInArea(this.Log, "Command", command);
			}
		}

		public async Task<ReadResult> ReadCommandAsync()
		{
			string line = null;
			// Bytes left over from an earlier read may already hold a complete line, so they are
			// checked before reading again.
			if (this.bufferedCount > 0)
			{
				line = this.ExtractLine(0, this.bufferedCount);
			}

			while (line == null)
			{
				// If the buffer is full and still holds no CRLF, the line can never complete, so
				// reading stops here.
				if (this.bufferedCount >= BufferSize)
				{
					return ReadResult.FromStatus(ReadStatus.LineTooLong);
				}

				// New data is appended after the bytes already buffered.
				int offset = this.bufferedCount;
				int received;
				try
				{
					received = await this.channel.ReceiveAsync(this.buffer.Slice(offset)).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					if (FtpExtensions.IsCancellation(ex))
					{
						FtpExtensions.LogDebug(this.Log, "Reading from control connection was canceled.");
						return ReadResult.FromStatus(ReadStatus.Aborted);
					}
					if (FtpExtensions.IsTimeout(ex))
					{
						FtpExtensions.LogInfo(this.Log, "Reading from control connection timed out.");
						return ReadResult.FromStatus(ReadStatus.Aborted);
					}
					if (LogUtil.IsEnabled(this.Log, LogLevel.Info))
					{
						SocketException socketError = FtpExtensions.FindException<SocketException>(ex);
						// A connection reset by the peer is logged as a client-side close.
						if (socketError != null && socketError.SocketErrorCode == SocketError.ConnectionReset)
						{
							FtpExtensions.LogInfo(this.Log, "Control connection was forcibly closed by the client.");
						}
						else
						{
							FtpExtensions.LogException(this.Log, LogLevel.Info, "Reading from control connection failed: {0}", ex, true);
						}
					}
					this.IsClosed = true;
					return ReadResult.FromStatus(ReadStatus.Error);
				}

				// A zero-byte read means the peer closed the connection.
				if (received == 0)
				{
					this.IsClosed = true;
					return ReadResult.FromStatus(ReadStatus.EndOfStream);
				}

				this.bufferedCount += received;
				// Only the newly received bytes are searched for LF, since the older ones were
				// already checked and held no CR LF; a CR at the end of the older bytes still
				// pairs with an LF at the start of the new ones.
				line = this.ExtractLine(offset, received);
			}

			this.LogCommand(line);
			return new ReadResult(line);
		}

		/// <summary>
		/// Returns the first line that ends in CR LF among the buffered bytes, searching every LF
		/// in bytes [offset, offset + count), or null when none ends there yet.
		/// </summary>
		private string ExtractLine(int offset, int count)
		{
			byte[] data = this.buffer.Array;
			int end = offset + count;
			int lineFeed = offset - 1;
			while (true)
			{
				lineFeed = Array.IndexOf(data, FtpUtil.LF, lineFeed + 1, end - lineFeed - 1);
				if (lineFeed < 0)
				{
					return null;
				}
				// Only CR LF ends a line. A bare LF, including one at index 0, stays part of the
				// line and the search goes on with the next LF.
				if (lineFeed > 0 && data[lineFeed - 1] == FtpUtil.CR)
				{
					break;
				}
			}
			// The CR is excluded from the decoded text. Telnet "CR NUL" pairs are turned back into
			// a plain CR.
			string line = this.Encoding.GetString(data, 0, lineFeed - 1).Replace("\r\0", "\r");
			int consumed = lineFeed + 1;
			// Example: with 20 bytes buffered and a CR LF ending at index 9, 10 bytes are consumed
			// and the remaining 10 move to the front of the buffer.
			if (consumed < this.bufferedCount)
			{
				this.bufferedCount -= consumed;
				Buffer.BlockCopy(data, consumed, data, 0, this.bufferedCount);
			}
			else
			{
				this.bufferedCount = 0;
			}
			return line;
		}
	}
}
