/*
 * Turns the bytes read from a control channel into command lines. ReadCommandAsync starts a state
 * machine. It first takes a line that is already in the buffer, and otherwise reads more data into
 * the 2048-byte buffer, appending after the bytes held so far. Each line found ending in CR LF is
 * logged, with the password hidden if the reader was asked to mask it, and is returned as a
 * ReadResult. Bytes after that line are moved to the front of the buffer for the next call, so
 * calls must not overlap.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace obdevio {
internal class CommandReader {
	/// <summary>
	/// A line needs this many bytes, its CR LF included, to fit; a fuller buffer with no line end
	/// gives LineTooLong.
	/// </summary>
	private const int BufferSize = 2048;

	private readonly drofv controlChannel;

	private readonly ArraySegment<byte> buffer;

	private readonly bool maskPassword;

	/// <summary>
	/// Number of valid bytes at the front of buffer, some of which may belong to commands not yet
	/// returned.
	/// </summary>
	private int bufferedLength;

	private Encoding encoding;

	public Encoding Encoding {
		get {
			return encoding;
		}
		set {
			encoding = value;
		}
	}

	public zzmsh Log => controlChannel.vzunw;

	public CommandReader(drofv channel, Encoding encoding, bool maskPassword) {
		controlChannel = channel;
		Encoding = encoding;
		buffer = new ArraySegment<byte>(new byte[BufferSize]);
		this.maskPassword = maskPassword;
	}

	private void LogCommand(string line) {
		if (pixba.jgahj(Log, Rebex.LogLevel.Debug)) {
			// Only lines starting with "PASS " (any case) are masked, and only when maskPassword
			// was set.
			if (maskPassword && line.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase)) {
				FtpExtensions.LogDebugInArea(Log, "Command", "PASS **********");
			} else {
				FtpExtensions.LogDebugInArea(Log, "Command", line);
			}
		}
	}

	/// <summary>
	/// The state machine reads the first bytes of the buffer, so it never begins a read while an
	/// earlier call is still pending.
	/// </summary>
	[lwlxo(typeof(ReadLineStateMachine))]
	public Task<ReadResult> ReadCommandAsync() {
		ReadLineStateMachine stateMachine = default(ReadLineStateMachine);
		stateMachine.builder = zdtqd<ReadResult>.tuskc();
		stateMachine.owner = this;
		stateMachine.state = -1;
		stateMachine.builder.lltmb(ref stateMachine);
		return stateMachine.builder.vtwdr;
	}

	/// <summary>
	/// Returns null until a full line ending in CR LF is buffered; a bare LF does not end a line,
	/// and the search goes on with the next LF.
	/// </summary>
	private string TryExtractLine(int start, int count) {
		// The search starts at start rather than 0, so bytes already checked on earlier reads are
		// not searched again; the CR check may still look one byte before start.
		int lineEnd = start - 1;
		do {
			lineEnd = Array.IndexOf(buffer.Array, FtpUtil.LF, lineEnd + 1, start + count - lineEnd - 1);
		} while (lineEnd >= 0 && (lineEnd == 0 || buffer.Array[lineEnd - 1] != FtpUtil.CR));
		if (lineEnd < 0) {
			return null;
		}
		// The text runs from the buffer front up to the CR, leaving out CR LF; for
		// "NOOP\r\nLIST\r\n", LF is at 5 and the text is bytes 0 to 3, "NOOP".
		string text = Encoding.GetString(buffer.Array, 0, lineEnd - 1).Replace("\r\0", "\r");
		int nextStart;
		// In that example nextStart is 6 and bufferedLength is 12, so "LIST\r\n" (6 bytes) moves
		// to index 0 and bufferedLength becomes 6.
		if ((nextStart = lineEnd + 1) < bufferedLength) {
			bufferedLength -= nextStart;
			Array.Copy(buffer.Array, nextStart, buffer.Array, 0, bufferedLength);
		} else {
			bufferedLength = 0;
		}
		return text;
	}

	/// <summary>
	/// Cancellation, timeout and any fault all give 0, which the state machine reads as
	/// EndOfStream, so callers see no exception for them.
	/// </summary>
	private int ReadCompleted(Task<int> task) {
		if (FtpExtensions.WasCancelled(task)) {
			FtpExtensions.LogDebug(Log, "Reading from control connection canceled.");
		} else if (FtpExtensions.TimedOut(task)) {
			FtpExtensions.LogInfo(Log, "Reading from control connection timed out.");
		} else if (task.IsFaulted) {
			if (pixba.jgahj(Log, Rebex.LogLevel.Info)) {
				SocketException socketError = FtpExtensions.FindException<SocketException>(task.Exception);
				// A connection reset is logged as a client disconnect and not as an error.
				if (socketError != null && socketError.SocketErrorCode == SocketError.ConnectionReset) {
					FtpExtensions.LogInfo(Log, "Control connection was forcibly closed by the client.");
				} else {
					FtpExtensions.LogException(Log, Rebex.LogLevel.Info, "Reading from control connection failed: {0}", task.Exception, true);
				}
			}
		} else {
			return task.Result;
		}
		return 0;
	}

	public struct ReadResult {
		public ReadStatus Status;

		public string Command;

		public ReadResult(string command) {
			Status = ReadStatus.Success;
			Command = command;
		}

		public static ReadResult FromStatus(ReadStatus status) {
			return new ReadResult { Status = status };
		}
	}

	private struct ReadLineStateMachine : njeeu {
		/// <summary>
		/// -1 means running, 0 means suspended on a pending read whose awaiter is held in
		/// pendingAwaiter, and -2 means finished.
		/// </summary>
		public int state;

		public zdtqd<ReadResult> builder;

		public CommandReader owner;

		/// <summary>
		/// Kept as a field so the offset where new bytes land is still known after resuming, and
		/// TryExtractLine searches only those bytes.
		/// </summary>
		private int readOffset;

		private blnua<int> pendingAwaiter;

		void njeeu.xzibe() {
			bool resuming = state == 0;
			CommandReader channel = owner;
			ReadResult result;
			try {
				string line = null;
				// On a fresh call, a command left over from an earlier read is returned without
				// reading from the channel.
				if (!resuming && channel.bufferedLength > 0) {
					line = channel.TryExtractLine(0, channel.bufferedLength);
				}
				while (true) {
					blnua<int> awaiter;
					if (resuming) {
						resuming = false;
						awaiter = pendingAwaiter;
						pendingAwaiter = default(blnua<int>);
						state = -1;
					} else {
						if (line != null) {
							channel.LogCommand(line);
							result = new ReadResult(line);
							break;
						}
						if (channel.bufferedLength >= BufferSize) {
							result = ReadResult.FromStatus(ReadStatus.LineTooLong);
							break;
						}
						readOffset = channel.bufferedLength;
						awaiter = xheww.jfhgr<int>(xheww.pacie<int, int>(channel.controlChannel.vnlql(FtpExtensions.Skip(channel.buffer, readOffset)), new Func<Task<int>, int>(channel.ReadCompleted)), false).dgasj();
						if (!awaiter.izdip) {
							state = 0;
							pendingAwaiter = awaiter;
							builder.qbskn(ref awaiter, ref this);
							return;
						}
					}
					int read = awaiter.nocsi();
					// A closed stream gives 0, and so does any failure handled by ReadCompleted.
					if (read == 0) {
						result = ReadResult.FromStatus(ReadStatus.EndOfStream);
						break;
					}
					channel.bufferedLength += read;
					line = channel.TryExtractLine(readOffset, read);
				}
			} catch (Exception ex) {
				state = -2;
				builder.gtxnv(ex);
				return;
			}
			state = -2;
			builder.pysru(result);
		}

		void njeeu.udsqy(njeeu stateMachine) {
			builder.ocyib(stateMachine);
		}
	}

	public enum ReadStatus {
		Success = 0,
		EndOfStream = 1,
		LineTooLong = 2
	}
}
}
