/*
 * VirtualShell runs a small command shell over an SSH session. It reads lines and splits them into
 * commands at unquoted semicolons. Each command goes to the user context's hook first; otherwise
 * it runs as a built-in or is handed as a command object to the session, and its exit code is
 * stored in the "?" variable. Terminal sits between text output and the client, rewriting control
 * bytes into CR/LF and escape sequences while it tracks the cursor column and row. PacketSubsystem
 * rebuilds length-prefixed packets from channel data and passes them in order to a subclass on a
 * worker callback; it also serialises outgoing sends and throttles intake when too many sends are
 * queued.
 */
using Rebex;
using Rebex.IO;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;
using System;
using System.Threading;

namespace wstin
{
	/// <summary>
	/// Either runs one command given at construction or an interactive loop; command names are
	/// gated by session.ephcm and may be intercepted by context.bqvqg.
	/// </summary>
	internal class VirtualShell : yxger
	{
		private readonly ctust session;
		private readonly string command;

		private readonly IUserContext context;
		private readonly IpocFileSystem fileSystem;
		private readonly PathSemanticsInfo pathHelper;

		private readonly string hostName;
		private readonly string shellName;
		private readonly string promptFormat;
		private readonly string welcomeMessage;
		/// <summary>
		/// Set when the SSH_CLIENT variable starts with "WinSCP"; it selects the marker-stripping
		/// logging branch in ExecuteCommandLine.
		/// </summary>
		private bool isWinScp; // WINSCP support

		public VirtualShell(ctust session, string command)
			: base(session)
		{
			this.session = session;
			this.command = command;

			this.context = session.mromp;
			this.fileSystem = session.cbhub;
			this.pathHelper = this.fileSystem.GetPathSemantics();

			// Settings come from context.bxbnf, keyed by krbtp values, with the literal second
			// argument as the fallback.
			this.hostName = context.bxbnf(krbtp.jzwfd, "localhost");
			this.shellName = context.bxbnf(krbtp.tsoun, "Rebex Virtual Shell");
			// The {USERNAME}, {HOSTNAME} and {CURRENTPATH} placeholders become composite-format
			// indices 0, 1 and 2, matching the argument order WritePrompt passes.
			this.promptFormat = context.bxbnf(krbtp.hfukq, "{USERNAME}@{HOSTNAME}:{CURRENTPATH}$ ").Replace("{USERNAME}", "{0}").Replace("{HOSTNAME}", "{1}").Replace("{CURRENTPATH}", "{2}");

			// The help hint is offered only when session.ephcm allows "help", since
			// ExecuteCommandLine rejects names it does not allow.
			String helpHint = (session.ephcm("help")) ? "\nFor a list of supported commands, type 'help'." : "";

			krbtp messageId = (session.rcake) ? (krbtp)5 : (krbtp)7;
			welcomeMessage = context.bxbnf(messageId, StringUtil.Format("Welcome to {0}!{1}", shellName, helpHint));
			// A configured empty string suppresses the welcome line entirely, because lplmg writes
			// the message only when it is not null.
			if (welcomeMessage == String.Empty) { welcomeMessage = null; } // disable custom message

			String sshClient;
			// TryGetValue leaves sshClient null when the variable is missing, hence the null check
			// before StartsWith.
			session.zmzzy.TryGetValue("SSH_CLIENT", out sshClient);
			if (sshClient != null && sshClient.StartsWith("WinSCP"))
			{
				isWinScp = true;
			}
		}

		protected override void lplmg()
		{
			try
			{
				// Seeds "?" with 0 and "0" with "-sh" before any command runs; ExecuteCommandLine
				// overwrites "?" after each command.
				session.zmzzy["?"] = "0";
				session.zmzzy["0"] = "-sh";
				int exitCode;
				// A command supplied with the session runs once, and its exit code is passed to
				// yodkd; no welcome or prompt is shown.
				if (this.command != null)
				{
					this.ExecuteCommandLine(this.command, out exitCode);

					this.yodkd(exitCode);
					return;
				}

				jbbyw globalShellCommand;
				// The context may take over the whole shell: a returned command object is run by
				// the session, otherwise the hook's exit code is passed to yodkd.
				if (context.bqvqg(session, this, "sh", null, out exitCode, out globalShellCommand))
				{
					if (globalShellCommand != null) session.nodox(globalShellCommand);
					else this.yodkd(exitCode);
					return;
				}

				if (this.welcomeMessage != null)
				{
					dzgva(welcomeMessage);
				}

				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				while (true)
				{
					WritePrompt();
					sb.Length = 0;
					// Joins physical lines into one logical line: a trailing backslash is removed
					// and another line is read after a "> " prompt, so "ls \" then "-l" gives "ls
					// -l". An empty line ends the logical line, and a null read ends the shell
					// without the disconnect message.
					while (true)
					{
						string s = vvkxt();
						if (s == null) return;
						if (s.Length == 0) break;
						sb.Append(s);
						if (sb[sb.Length - 1] != '\\') break;
						sb.Remove(sb.Length - 1, 1);
						craaj("> ");
					}

					// Blank input just reprompts; only a false return, from exit, leaves the loop.
					if (sb.Length == 0) continue;
					if (!ExecuteCommandLine(sb.ToString(), out exitCode)) break;
				}

				dzgva("Disconnecting...");
			}
			catch (VirtualFileSystemException ex)
			{
				// File system errors end the shell with only a debug log entry.
				context.mzfzp(LogLevel.Debug, "Filesystem access error: {0}", new object[] { ex.Message });
			}
		}

		private void WritePrompt()
		{
			if (tjyjb == null) return;
			string s = this.session.gbfbo;
			// Paths over 32 characters keep the first 14 and last 15 characters around "...", so a
			// 40-character path shows as 14 + 3 + 15 = 32 characters.
			if (s.Length > 32)
			{
				s = s.Substring(0, 14) + "..." + s.Substring(s.Length - 15);
			}

			craaj(this.promptFormat, new object[] { context.logal, hostName, s });
		}

		/// <summary>
		/// Runs every command in the line in order and returns false as soon as exit is reached,
		/// leaving any later commands unrun; exitCode ends as the last command's result.
		/// </summary>
		private bool ExecuteCommandLine(string commandLine, out int exitCode)
		{
			string cmdLine = commandLine;

			// WINSCP support
			if (isWinScp)
			{
				string prefix = "echo \"WinSCP: this is begin-of-file\" ;";
				string suffix = " ; echo \"WinSCP: this is end-of-file:$?\"";

				// The suffix is removed before the prefix, each only when present; cmdLine is what
				// the log line below records.
				if (cmdLine.EndsWith(suffix)) cmdLine = cmdLine.Substring(0, cmdLine.Length - suffix.Length);
				if (cmdLine.StartsWith(prefix)) cmdLine = cmdLine.Substring(prefix.Length);

				this.context.mzfzp(LogLevel.Debug, "Executing command (WinSCP): {0}", new object[] { cmdLine });
			}
			else
			{
				this.context.mzfzp(LogLevel.Debug, "Executing command: {0}", new object[] { cmdLine });
			}

			System.Text.StringBuilder arguments = new System.Text.StringBuilder();

			exitCode = 0;
			int pos = 0;
			// Each pass takes one command: leading spaces are skipped, the name is cut, and
			// arguments run to the next semicolon outside double quotes. For example, "cd /tmp;
			// pwd" yields cd with "/tmp", then pwd.
			while (pos < commandLine.Length)
			{
				while (pos < commandLine.Length && commandLine[pos] == ' ')
				{
					pos++;
				}

				// The name ends at the first space or semicolon, so "pwd;ls" and "pwd; ls" are two
				// commands; a semicolon right after the name leaves the command with no arguments.
				int end = commandLine.IndexOfAny(new char[] { ' ', ';' }, pos);
				if (end < 0)
				{
					end = commandLine.Length;
				}
				string name = commandLine.Substring(pos, end - pos);

				// Quote characters toggle inQuotes but stay in the argument text; a semicolon
				// inside quotes is kept as an ordinary character.
				bool inQuotes = false;
				arguments.Length = 0;
				pos = end + 1;
				while (pos < commandLine.Length && commandLine[end] != ';')
				{
					char c = commandLine[pos];
					pos++;
					bool endOfCommand = false;
					switch (c)
					{
					case '"':
						inQuotes = !inQuotes;
						arguments.Append(c);
						break;
					case ';':
						endOfCommand = !inQuotes;
						if (inQuotes)
						{
							arguments.Append(c);
						}
						break;
					default:
						arguments.Append(c);
						break;
					}
					if (endOfCommand)
					{
						break;
					}
				}

				int result = 0;
				// Two dirco views of the same argument text, built with the flag true and false;
				// built-ins take the first, the context hook the second.
				dirco expandedArgs = new dirco(arguments, session.zmzzy, true);
				dirco rawArgs = new dirco(arguments, session.zmzzy, false);
				jbbyw shellCommand = null;
				// The context hook sees every command first; when it returns true, its exit code
				// and any command object it supplies replace the built-in handling.
				if (!context.bqvqg(session, this, name, rawArgs, out result, out shellCommand))
				{
					string requestedName = name;
					// Names the session does not allow become null, which in a C# string switch
					// falls to default and is reported, using the name as typed, as not supported.
					if (!session.ephcm(name))
					{
						name = null;
					}

					switch (name)
					{
					case "":
						break;
					case "rcp":
					case "scp":
						shellCommand = new imkkr(session, expandedArgs);
						break;
					case "set":
						ListVariables(expandedArgs);
						break;
					case "echo":
						Echo(expandedArgs);
						break;
					case "help":
						dzgva("Supported commands:");
						dzgva(" whoami  uname   hostname");
						dzgva(" echo    mv      rm");
						dzgva(" pwd     mkdir   rmdir");
						dzgva(" dir     cp      ls");
						dzgva(" groups  cd      set");
						dzgva(" exit    help");
						break;
					case "pwd":
						dzgva(session.gbfbo);
						break;
					case "whoami":
						dzgva(session.mromp.logal);
						break;
					case "groups":
						dzgva("users");
						break;
					case "exit":
						// exit returns at once, so neither exitCode nor "?" is updated for it.
						return false;
					case "cd":
						result = ChangeDirectory(expandedArgs);
						break;
					case "dir":
					case "ls":
					case "rm":
					case "mv":
					case "mkdir":
					case "rmdir":
					case "cp":
					// File commands and passwd run as abgdm objects through session.nodox below,
					// which also supplies their exit code.
					case "passwd":
						shellCommand = new abgdm(session, name, expandedArgs);
						break;
					case "uname":
						dzgva(shellName);
						break;
					case "hostname":
						dzgva(hostName);
						break;
					case "su":
					case "chmod":
					case "chgrp":
					case "chown":
					case "unset":
					case "ln":
					case "alias":
					case "unalias":
					default:
						// The listed names and anything unknown share this message; 127 is the
						// usual shell status for a command that cannot be run.
						dzgva("-sh: Command '{0}' not supported.", new object[] { requestedName });
						result = 127;
						break;
					}
				}

				// Command objects, whether from the hook or a built-in, run here, and their return
				// value becomes the result.
				if (shellCommand != null)
				{
					result = session.nodox(shellCommand);
				}
				exitCode = result;
				// Each result is stored as text in "?", so a later command in the same line can
				// read the status of the one before it.
				session.zmzzy["?"] = result.ToString();
			}
			return true;
		}

		private void ListVariables(dirco args)
		{
			// With any argument nothing is printed; only a bare set lists every variable as
			// name=value.
			if (args.jesqj.Count != 0)
			{
				return;
			}
			foreach (string text in session.zmzzy.Keys)
			{
				dzgva("{0}={1}", new object[] { text, session.zmzzy[text] });
			}
		}

		private void Echo(dirco args)
		{
			// Arguments are joined by single spaces, and a newline is written after them even when
			// there are none.
			for (int i = 0; i < args.jesqj.Count; i++)
			{
				string value = args.jesqj[i];
				if (i > 0) craaj(" ");
				craaj(value);
			}
			dzgva("");
		}

		private int ChangeDirectory(dirco args)
		{
			try
			{
				string path;
				// With no argument cd goes to the user's home path; otherwise the first argument
				// is resolved against the current path.
				if (args.jesqj.Count == 0)
				{
					path = this.context.GetHomePath();
				}
				else
				{
					path = this.pathHelper.Resolve(this.session.gbfbo, args.jesqj[0]);
				}
				ItemInfo item = this.fileSystem.GetItemInfo(path);
				// A missing item or one that is not a directory leaves the current path unchanged
				// and returns 1.
				if (item == null || item.Type != ItemType.Directory)
				{
					dzgva("cd: No such directory.");
					return 1;
				}
				// The stored path is derived from the found item's name by resolving "../" plus
				// that name against the resolved path.
				this.session.gbfbo = pathHelper.Resolve(path, "../" + item.Name);
			}
			catch (Exception ex)
			{
				// Any other failure prints the exception message and returns 127.
				dzgva(ex.Message);
				return 127;
			}
			return 0;
		}
	}

	/// <summary>
	/// Tracks the cursor as a 1-based column plus a row, where row 0 means no row is tracked; every
	/// update to row is guarded so it stays 0 in that case.
	/// </summary>
	internal class Terminal
	{
		/// <summary>
		/// Write-only adapter: writes go through the owning Terminal's conversion, and the xltmg
		/// override marks it disposed and closes the owner's output, after which Write throws
		/// ObjectDisposedException.
		/// </summary>
		private class TerminalStream : xesky
		{
			private bool disposed;

			private readonly Terminal owner;

			public override bool CanRead { get { return false; } }

			public override bool CanSeek { get { return false; } }

			public override bool CanWrite { get { return true; } }

			public override void Flush() { }

			public override long Length { get { throw new System.NotSupportedException(); } }

			public override long Position
			{
				get { throw new System.NotSupportedException(); }
				set { throw new System.NotSupportedException(); }
			}

			public TerminalStream(Terminal owner)
			{
				this.owner = owner;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				throw new System.NotSupportedException();
			}

			public override long Seek(long offset, System.IO.SeekOrigin origin)
			{
				throw new System.NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new System.NotSupportedException();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				if (disposed)
				{
					throw new System.ObjectDisposedException("Stream");
				}
				owner.Write(buffer, offset, count);
			}

			protected override void xltmg()
			{
				disposed = true;
				owner.CloseOutput();
			}
		}

		private readonly ctust session;
		/// <summary>
		/// Fetched from session.utdgq on the first write and reused afterwards.
		/// </summary>
		private System.IO.Stream output;
		private System.IO.Stream terminalStream;
		/// <summary>
		/// Null until SetTerminalInfo supplies a type; while null, Write passes bytes through
		/// unconverted.
		/// </summary>
		private string terminalType;
		private int columns;
		private int rows;
		private int column;
		private int row;
		private int savedColumn;
		private int savedRow;

		public System.IO.Stream Stream
		{
			get
			{
				return terminalStream;
			}
		}

		public string TerminalType
		{
			get
			{
				return terminalType;
			}
		}

		public Terminal(ctust session)
		{
			column = 1;
			row = 0;
			this.session = session;
			terminalStream = new TerminalStream(this);
		}

		private void WriteRaw(byte[] buffer, int offset, int count)
		{
			System.IO.Stream stream = output;
			if (stream == null)
			{
				output = stream = session.utdgq();
			}
			stream.Write(buffer, offset, count);
		}

		private void CloseOutput()
		{
			// Closes only if some earlier write has already opened the output.
			System.IO.Stream stream = output;
			if (stream != null)
			{
				stream.Close();
			}
		}

		private void WriteBuffer(System.IO.MemoryStream buffer)
		{
			if (buffer.Length == 0L)
			{
				return;
			}
			// GetBuffer exposes the whole backing array, so the length bound keeps unused capacity
			// from being written.
			WriteRaw(buffer.GetBuffer(), 0, (int)buffer.Length);
		}

		private void WriteAscii(string text)
		{
			if (text.Length == 0)
			{
				return;
			}
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
			WriteRaw(bytes, 0, bytes.Length);
		}

		public void SetTerminalInfo(string type, int width, int height)
		{
			terminalType = type;
			columns = width;
			rows = height;
		}

		/// <summary>
		/// Rewrites each byte and keeps column in step: tab becomes four spaces in all (three here
		/// plus the byte itself turned into a space), LF becomes CR LF, VT a bare LF, FF and CR
		/// reset the column, DEL erases, BS moves back one, and ESC prints as a space.
		/// </summary>
		public void Write(byte[] buffer, int offset, int count)
		{
			if (count == 0)
			{
				return;
			}
			if (terminalType == null)
			{
				WriteRaw(buffer, offset, count);
				return;
			}
			System.IO.MemoryStream converted = new System.IO.MemoryStream();
			for (int i = 0; i < count; i++)
			{
				byte value = buffer[offset + i];
				switch (value)
				{
				case 9:
					converted.WriteByte(32);
					converted.WriteByte(32);
					converted.WriteByte(32);
					column += 3;
					value = 32;
					break;
				case 10:
				case 11:
					column = 1;
					if (row > 0 && row < rows)
					{
						row++;
					}
					if (value != 11)
					{
						converted.WriteByte(13);
					}
					converted.WriteByte(10);
					continue;
				case 12:
					column = 1;
					row = 0;
					converted.WriteByte(12);
					continue;
				case 127:
					AppendErase(converted);
					continue;
				case 8:
					AppendCursorMove(converted, -1);
					continue;
				case 13:
					column = 1;
					converted.WriteByte(13);
					continue;
				case 27:
					value = 32;
					break;
				}
				converted.WriteByte(value);
				// Only bytes from 32 up advance the column; other control bytes pass through
				// unchanged. Writing in the last column also emits CR LF and returns to column 1,
				// so with 80 columns the 80th character is followed by a line break.
				if (value >= 32)
				{
					if (column >= columns)
					{
						column = 1;
						if (row > 0 && row < rows)
						{
							row++;
						}
						converted.WriteByte(13);
						converted.WriteByte(10);
					}
					else
					{
						column++;
					}
				}
			}
			WriteRaw(converted.GetBuffer(), 0, (int)converted.Length);
		}

		public void ClearScreen()
		{
			// The tracked position is reset to match the home position the sequence moves to.
			WriteAscii("\u001b[2J\u001b[H");
			column = 1;
			row = 0;
		}

		/// <summary>
		/// The terminal's cursor and the tracked position are saved together so RestoreCursor can
		/// put both back.
		/// </summary>
		public void SaveCursor()
		{
			WriteAscii("\u001b[s");
			savedColumn = column;
			savedRow = row;
		}

		public void RestoreCursor()
		{
			column = savedColumn;
			row = savedRow;
			WriteAscii("\u001b[u");
		}

		public void RequestCursorPosition()
		{
			// Only the query is sent; nothing here reads the terminal's reply.
			WriteAscii("\u001b[6n");
		}

		public void EraseCharacter()
		{
			System.IO.MemoryStream buffer = new System.IO.MemoryStream();
			AppendErase(buffer);
			WriteBuffer(buffer);
		}

		public void MoveCursor(int delta)
		{
			System.IO.MemoryStream buffer = new System.IO.MemoryStream();
			AppendCursorMove(buffer, delta);
			WriteBuffer(buffer);
		}

		/// <summary>
		/// Negates delta, so a positive count moves left.
		/// </summary>
		public void MoveCursorBack(int delta)
		{
			MoveCursor(-delta);
		}

		private void AppendAscii(System.IO.MemoryStream buffer, string text)
		{
			for (int i = 0; i < text.Length; i++)
			{
				buffer.WriteByte((byte)text[i]);
			}
		}

		/// <summary>
		/// Inside a line, backspace-space-backspace blanks the previous cell. At column 1 it moves
		/// up a line and right by columns - 1 to the last cell, blanks it and steps back, setting
		/// column to columns. Nothing is written when row is 1, the top tracked row.
		/// </summary>
		private void AppendErase(System.IO.MemoryStream buffer)
		{
			if (column > 1)
			{
				AppendAscii(buffer, "\b \b");
				column--;
			}
			else if (row != 1)
			{
				AppendAscii(buffer, "\u001b[A");
				AppendAscii(buffer, "\u001b[" + (columns - 1) + "C");
				AppendAscii(buffer, " \b");
				column = columns;
				if (row > 1)
				{
					row--;
				}
			}
		}

		/// <summary>
		/// Turns the cursor into a linear offset, (column - 1) + (row - 1) * columns + delta,
		/// clamps it to the screen only when a row is tracked, then converts it back to a target
		/// row and column and emits relative moves.
		/// </summary>
		private void AppendCursorMove(System.IO.MemoryStream buffer, int delta)
		{
			if (delta == 0)
			{
				return;
			}
			// A single step left within the line is a plain backspace.
			if (delta == -1 && column > 1)
			{
				buffer.WriteByte(8);
				column--;
				return;
			}
			int position = column - 1;
			position += (row - 1) * columns;
			position += delta;
			if (row > 0)
			{
				int limit = columns * rows;
				if (position < 0)
				{
					position = 0;
				}
				if (position >= limit)
				{
					position = limit - 1;
				}
			}
			int targetRow;
			int targetColumn;
			if (position >= 0)
			{
				// With row 2 and column 1 on 80 columns, delta -1 gives offset 79, so the target
				// is row 1, column 80: one line up, then 79 cells right.
				targetRow = position / columns + 1;
				targetColumn = position % columns + 1;
			}
			else
			{
				// With row 0 the offset is relative to the current line, one width below zero: on
				// 80 columns, column 1 and delta -1 give -81, so targetRow is -1 (division
				// truncates toward zero) and targetColumn is 80 - 80 % 80 = 80.
				targetRow = position / columns;
				targetColumn = columns - -(position + 1) % columns;
			}
			int columnDelta = targetColumn - column;
			int rowDelta = targetRow - row;
			column = targetColumn;
			// column is always updated, row only when a row is tracked.
			if (row > 0)
			{
				row = targetRow;
			}
			if (rowDelta < -1)
			{
				AppendAscii(buffer, "\u001b[" + -rowDelta + "A");
			}
			else if (rowDelta == -1)
			{
				AppendAscii(buffer, "\u001b[A");
			}
			else if (rowDelta == 1)
			{
				// Moving down exactly one row to column 1 is done with CR LF, which also covers
				// the column change, hence the early return.
				if (targetColumn == 1)
				{
					AppendAscii(buffer, "\r\n");
					return;
				}
				AppendAscii(buffer, "\u001b[B");
			}
			else if (rowDelta > 1)
			{
				AppendAscii(buffer, "\u001b[" + rowDelta + "B");
			}
			// The column move follows any row move: cursor back (D), a backspace for one step, or
			// cursor forward (C).
			if (columnDelta < -1)
			{
				AppendAscii(buffer, "\u001b[" + -columnDelta + "D");
				return;
			}
			if (columnDelta == -1)
			{
				buffer.WriteByte(8);
				return;
			}
			if (columnDelta == 1)
			{
				AppendAscii(buffer, "\u001b[C");
				return;
			}
			if (columnDelta > 1)
			{
				AppendAscii(buffer, "\u001b[" + columnDelta + "C");
			}
		}
	}

	internal class ChannelException : System.Exception
	{
		public ChannelException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// Incoming data is framed as a 4-byte header, with the first byte zero and then a 24-bit
	/// big-endian length from 1 to the size limit, followed by the body; subclasses handle complete
	/// bodies in HandlePacket and reply through Send.
	/// </summary>
	internal abstract class PacketSubsystem : ISubsystem
	{
		private readonly int maxPacketSize;
		private readonly byte[] headerBuffer;
		/// <summary>
		/// Header bytes collected so far, 0 to 4; a header may arrive split across several data
		/// calls.
		/// </summary>
		private int headerLength;
		private int currentPacketLength;
		/// <summary>
		/// Body bytes still expected for the current packet; zero means the next bytes belong to a
		/// header.
		/// </summary>
		private int packetRemaining;
		private readonly lvouk receiveBuffer;
		/// <summary>
		/// Bytes held in receiveBuffer from index 0, covering queued packets and any tail
		/// HandlePacket left unconsumed.
		/// </summary>
		private int bufferedLength;
		private readonly object receiveLock;
		private readonly object sendLock;
		private readonly object throttleLock;
		/// <summary>
		/// Lengths of complete packets waiting for ProcessPackets, in arrival order.
		/// </summary>
		private readonly System.Collections.Generic.Queue<int> pendingPackets;
		private volatile bool closed;
		private volatile bool processingScheduled;
		private volatile bool processing;
		/// <summary>
		/// Set when the send queue fills; while set, ProcessPackets stops and vuvpo reports no
		/// room.
		/// </summary>
		private volatile bool throttled;
		private volatile bool started;
		private readonly string channelType;
		private IOutgoingChannel channel;
		private bool sending;
		private readonly System.Collections.Generic.Queue<System.Tuple<System.ArraySegment<byte>, System.Action<System.Exception>>> sendQueue;
		private readonly int maxQueuedSends;
		private readonly IUserContext context;

		public bool IsClosed
		{
			get { return this.closed; }
		}

		public bool IsStarted
		{
			get { return this.started; }
		}

		string ISubsystem.lveak
		{
			get { return this.channelType; }
		}

		/// <summary>
		/// Reports free receive space as the limit minus buffered bytes, or 0 while throttled.
		/// </summary>
		int ISubsystem.vuvpo
		{
			get
			{
				if (throttled) return 0;
				return this.maxPacketSize - this.bufferedLength;
			}
		}

		protected abstract bool HandlePacket(lvouk buffer);

		protected virtual void OnStart(IOutgoingChannel channel) { }
		protected virtual void OnShutdown() { }
		protected virtual void OnError(System.Exception error) { }

		public PacketSubsystem(string channelType, int packetSizeLimit, IUserContext context)
		{
			this.channelType = channelType;
			this.maxPacketSize = packetSizeLimit;
			this.headerBuffer = new byte[4];
			this.receiveBuffer = new lvouk(new byte[this.maxPacketSize]);
			this.receiveBuffer.pwrfd = 0;
			this.receiveLock = new object();
			this.sendLock = new object();
			this.throttleLock = new object();
			this.pendingPackets = new System.Collections.Generic.Queue<int>();
			this.sendQueue = new System.Collections.Generic.Queue<System.Tuple<System.ArraySegment<byte>, System.Action<System.Exception>>>();
			this.context = context;
			// A limit of 1 to 7 is raised to 16; 0 or a negative value never equals the queue
			// count checked in Send, so throttling is then off.
			this.maxQueuedSends = context.rcrsj;
			if (this.maxQueuedSends > 0 && this.maxQueuedSends < 8)
			{
				this.maxQueuedSends = 16;
			}
		}

		void ISubsystem.kpqjf(string terminalType, int columns, int rows)
		{
		}

		/// <summary>
		/// The channel stored here is used by OnStart, Send and CloseChannel, so this call must
		/// come before csikt.
		/// </summary>
		void ISubsystem.umneh(IOutgoingChannel channel, string name)
		{
			this.channel = channel;
		}

		void ISubsystem.csikt()
		{
			this.OnStart(this.channel);
			this.started = true;
		}

		/// <summary>
		/// Drains pendingPackets on a worker; the processing flag, checked under receiveLock, lets
		/// only one drain run at a time, and a second call returns at once.
		/// </summary>
		private void ProcessPackets(object state)
		{
			lock (this.receiveLock)
			{
				if (this.processing) return;
				this.processing = true;
			}
			try
			{
				while (true)
				{
					int length;
					lock (this.receiveLock)
					{
						if (this.maxQueuedSends > 0)
						{
							lock (this.throttleLock)
							{
								// While throttled the drain stops with processingScheduled still
								// set, so new packets do not schedule another; the send worker
								// reschedules it when it takes an item from a full queue.
								if (throttled)
								{
									processing = false;
									break;
								}
							}
						}

						if (this.pendingPackets.Count == 0)
						{
							this.processing = false;
							this.processingScheduled = false;
							break;
						}

						length = this.pendingPackets.Dequeue();
					}

					// Each queued length is laid over the buffer from the current read offset, so
					// packets are handed to HandlePacket in arrival order.
					this.receiveBuffer.pwrfd = this.receiveBuffer.sxawg + length;
					bool success = this.HandlePacket(this.receiveBuffer);
					// HandlePacket may consume less than the packet; the new offset is kept and the
					// rest is offered together with the next packet.
					int consumed = this.receiveBuffer.pwrfd;
					this.receiveBuffer.sxawg = consumed;

					// A false result from HandlePacket closes the channel and ends the drain.
					if (!success)
					{
						this.CloseChannel();
						break;
					}

					lock (this.receiveLock)
					{
						byte[] array = this.receiveBuffer.ymbuj();
						// Compaction waits while more packets are queued and less than half the
						// buffer is consumed, so small packets are handled without moving bytes;
						// otherwise the unconsumed tail moves to index 0 and the window is
						// adjusted.
						if (this.pendingPackets.Count > 0 && consumed < this.maxPacketSize / 2)
						{
							continue;
						}
						int leftover = this.bufferedLength - consumed;
						if (leftover > 0)
						{
							Array.Copy(array, consumed, array, 0, leftover);
							this.bufferedLength = leftover;
						}
						else
						{
							this.bufferedLength = 0;
						}
						this.receiveBuffer.sxawg = 0;
						this.receiveBuffer.pwrfd = 0;
						// AdjustWindow goes through the send lock so it cannot interleave with Send
						// calls in Send.
						lock (this.sendLock)
						{
							this.channel.AdjustWindow();
						}
					}
				}
			}
			catch (System.Exception e)
			{
				// Errors are reported, both flags are cleared so later packets can schedule a new
				// drain, and the channel is closed.
				this.OnError(e);
				lock (this.receiveLock)
				{
					this.processing = false;
					this.processingScheduled = false;
				}
				this.CloseChannel();
			}
		}

		/// <summary>
		/// Splits incoming bytes into header and body parts, copies bodies into receiveBuffer and
		/// queues each completed packet's length; a drain is scheduled only if none is already
		/// pending.
		/// </summary>
		void ISubsystem.achza(byte[] buffer, int offset, int count)
		{
			xsyjy.vguoa(buffer, offset, count);
			try
			{
				while (count > 0)
				{
					if (this.packetRemaining > 0)
					{
						int chunk = Math.Min(this.packetRemaining, count);
						lock (this.receiveLock)
						{
							// When this room check finds too little space, mflmt is called with
							// the needed size plus 16384 bytes.
							if (this.receiveBuffer.pwrfd - this.bufferedLength < chunk)
							{
								this.receiveBuffer.mflmt(this.bufferedLength + chunk + 16384);
							}
							Array.Copy(buffer, offset, this.receiveBuffer.ymbuj(), this.bufferedLength, chunk);
							this.bufferedLength += chunk;
							offset += chunk;
							count -= chunk;
							this.packetRemaining -= chunk;
							if (this.packetRemaining == 0)
							{
								// Data that completes a packet after close raises
								// ChannelException, which the catch below turns into OnError and
								// Shutdown.
								if (this.closed)
								{
									throw new ChannelException("Channel closed.");
								}
								this.pendingPackets.Enqueue(this.currentPacketLength);
								if (!this.processingScheduled)
								{
									this.processingScheduled = true;
									vhzej.nwzcx(new WaitCallback(this.ProcessPackets));
								}
							}
							continue;
						}
					}
					else
					{
						int chunk = Math.Min(count, 4 - this.headerLength);
						Array.Copy(buffer, offset, this.headerBuffer, this.headerLength, chunk);
						this.headerLength += chunk;
						offset += chunk;
						count -= chunk;
						if (this.headerLength == 4)
						{
							if (this.headerBuffer[0] != 0)
							{
								throw new ChannelException("Invalid packet.");
							}
							// Big-endian 24-bit length: a header of 00 00 01 00 gives 256.
							this.currentPacketLength = (this.headerBuffer[1] * 65536 + this.headerBuffer[2] * 256 + this.headerBuffer[3]);
							this.packetRemaining = this.currentPacketLength;
							if (this.currentPacketLength < 1)
							{
								throw new ChannelException("Undersized packet.");
							}
							if (this.currentPacketLength > this.maxPacketSize)
							{
								throw new ChannelException("Oversized packet.");
							}
							this.headerLength = 0;
						}
					}
				}
			}
			catch (System.Exception e)
			{
				// Any framing or state error is reported, then Shutdown closes the channel and
				// calls OnShutdown.
				this.OnError(e);
				this.Shutdown();
			}
		}

		private void CloseChannel()
		{
			// Closing under the send lock makes sure no Send call runs on a closed channel; the
			// flag makes repeat calls do nothing.
			lock (this.sendLock)
			{
				if (this.closed) return;
				this.closed = true;

				try
				{
					this.channel.Close(null);
				}
				catch (System.Exception e)
				{
					this.OnError(e);
				}
			}
		}

		private void Shutdown()
		{
			try
			{
				this.CloseChannel();
			}
			catch (System.Exception e)
			{
				context.mzfzp(LogLevel.Error, "Error while closing SSH channel: {0}", new object[] { e });
			}
			// OnShutdown runs even when closing the channel fails.
			this.OnShutdown();
		}

		/// <summary>
		/// Both teardown entry points share Shutdown, and the closed flag in CloseChannel makes a
		/// repeat call do nothing.
		/// </summary>
		void ISubsystem.lukvp()
		{
			Shutdown();
		}

		void ISubsystem.zagmk()
		{
			Shutdown();
		}

		/// <summary>
		/// Writes the segment at once when no send is in progress; after a partial write a worker
		/// retries every millisecond and then works through queued segments. Each callback gets
		/// null when its segment is done, or the exception that stopped it. On a closed subsystem
		/// Send returns without calling the callback.
		/// </summary>
		protected void Send(System.ArraySegment<byte> segment, System.Action<System.Exception> callback)
		{
			byte[] data = segment.Array;
			int offset = segment.Offset;
			int remaining = segment.Count;
			bool done = false;
			lock (this.sendLock)
			{
				if (this.closed) return;
				if (this.sending)
				{
					this.sendQueue.Enqueue(new System.Tuple<System.ArraySegment<byte>, System.Action<System.Exception>>(segment, callback));
					// Reaching maxQueuedSends sets throttled, which halts packet processing until
					// the worker takes an item from the full queue.
					if (this.sendQueue.Count == this.maxQueuedSends)
					{
						lock (this.throttleLock)
						{
							this.throttled = true;
							return;
						}
					}
					return;
				}

				int written = this.channel.Send(data, offset, remaining);
				offset += written;
				remaining -= written;
				if (remaining == 0)
				{
					done = true;
				}
				else
				{
					this.sending = true;
				}
			}
			// The callback runs outside the lock so it can call Send again without deadlock.
			if (done)
			{
				callback(null);
				return;
			}
			vhzej.nwzcx(delegate (object state)
			{
				System.Tuple<System.ArraySegment<byte>, System.Action<System.Exception>> next = null;
				try
				{
					int start = Environment.TickCount;
					while (true)
					{
						lock (this.sendLock)
						{
							// Closing while a segment is pending counts it as done, so its
							// callback receives null.
							if (this.closed)
							{
								done = true;
							}
							else
							{
								int sent = this.channel.Send(data, offset, remaining);
								offset += sent;
								remaining -= sent;
								if (sent > 0)
								{
									start = Environment.TickCount;
								}
								if (remaining == 0)
								{
									done = true;
									int queued = this.sendQueue.Count;
									if (queued > 0)
									{
										next = this.sendQueue.Dequeue();
										// Taking an item from a full queue lifts the throttle and
										// schedules ProcessPackets to resume the packets held
										// back.
										if (queued == this.maxQueuedSends && this.maxQueuedSends > 0)
										{
											lock (this.throttleLock)
											{
												this.throttled = false;
												vhzej.nwzcx(new WaitCallback(this.ProcessPackets));
											}
										}
									}
									else
									{
										// sending is cleared only once the queue is empty, so a
										// Send arriving meanwhile queues behind the worker and
										// output keeps its order.
										this.sending = false;
									}
								}
							}
						}
						if (done)
						{
							callback(null);

							if (next == null)
							{
								break;
							}

							done = false;
							segment = next.Item1;
							callback = next.Item2;
							data = segment.Array;
							offset = segment.Offset;
							remaining = segment.Count;
							next = null;
							start = Environment.TickCount;
						}
						else
						{
							// The timeout counts from the last progress, since start is reset
							// whenever bytes are written; after 180000 ms without progress the
							// callback gets a ChannelException and the worker ends.
							if (Environment.TickCount - start > 180000)
							{
								callback(new ChannelException("Timed out while sending data."));
								break;
							}

							Thread.Sleep(1);
						}
					}
				}
				catch (Exception ex)
				{
					// An exception from the channel goes to the callback of the segment in
					// progress.
					callback(ex);
				}
			});
		}
	}
}
