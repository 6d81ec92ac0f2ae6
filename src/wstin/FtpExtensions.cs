using System;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Ftp;
using Rebex;
using Rebex.Net;
using Rebex.IO;
using System.Net.Sockets;

namespace wstin
{
	/// <summary>
	/// Implementation of extensions.
	/// </summary>
	internal static class FtpExtensions
	{
		/// <summary>
		/// Gets the global server state of the specified instance.
		/// </summary>
		/// <param name="state">The FTP state to be mapped.</param>
		/// <returns>Returns the global server state</returns>
		public static ServerSessionState GetServerState(this FtpSessionState state)
		{
			switch (state.State)
			{
				case FtpState.Initializing:
				case FtpState.Starting:
					return ServerSessionState.Starting;
				case FtpState.Running:
				case FtpState.WaitingForRNTO:
					return ServerSessionState.Running;
				case FtpState.EndingSession:
				case FtpState.Closing:
					return ServerSessionState.Closing;
				case FtpState.Closed:
					return ServerSessionState.Closed;
				case FtpState.NegotiatingTls:
					return ServerSessionState.NegotiatingTls;
				case FtpState.WaitingForPassword:
				case FtpState.WaitingForAccount:
					return ServerSessionState.Authenticating;
				default:
					// Any FtpState not listed throws, so a new state must be mapped here too.
					throw ErrorHelper.CreateArgumentOutOfRange("state", state.State, "Unknown state.");
			}
		}

		/// <summary>
		/// Returns a string that represents the type in ASCII.
		/// </summary>
		/// <param name="type">Transfer type.</param>
		/// <returns>String representing the transfer type.</returns>
		public static string ToTypeString(this TransferType type)
		{
			switch (type)
			{
				case TransferType.Ascii:
					return "ASCII";
				case TransferType.Ebcdic:
					return "EBCDIC";
				case TransferType.Binary:
					return "BINARY";
				case TransferType.LocalByte:
					return "Local Byte";
				default:
					// Unmapped values are shown as hex, so for example 5 becomes "Unknown
					// (0x0005).".
					return StringUtil.Format("Unknown (0x{0:X4}).", (int)type);
			}
		}

		/// <summary>
		/// Returns a string representing the current modes.
		/// </summary>
		/// <param name="modeType">Transfer mode.</param>
		/// <returns>String representing the current modes.</returns>
		public static string ToModeString(this TransferMode modeType)
		{
			switch (modeType)
			{
				case TransferMode.Stream:
					return "Stream";
				case TransferMode.Compressed:
					return "Compressed";
				case TransferMode.Block:
					return "Block";
				default:
					return StringUtil.Format("Unknown (0x{0:X4}).", (int)modeType);
			}
		}

		public static string ToProtectionString(this FtpProtection protection)
		{
			switch (protection)
			{
				case FtpProtection.Optional:
					return "Optional";
				case FtpProtection.Disabled:
					return "Disabled";
				case FtpProtection.Required:
					return "Required";
				default:
					return StringUtil.Format("Unknown (0x{0:X4}).", (int)protection);
			}
		}

		/// <summary>
		/// Returns a string that contains information about the specified exception.
		/// </summary>
		/// <param name="exception">The exception to be added to the string.</param>
		/// <returns>Returns the string with added information about the exception.</returns>
		public static string ToShortString(this Exception exception)
		{
			var stringBuilder = new StringBuilder();
			var visited = new HashSet<string>(StringComparer.Ordinal);
			for (Exception inner = exception; inner != null; inner = inner.InnerException)
			{
				// Messages are compared exactly, so a wrapper that repeats its inner message is
				// listed only once.
				if (!visited.Contains(inner.Message))
				{
					if (stringBuilder.Length > 0)
					{
						stringBuilder.Append(" --> ");
					}
						
					stringBuilder.Append(inner.GetType().FullName);
					stringBuilder.Append(": ");
					stringBuilder.Append(inner.Message);
				}
				// A message is recorded even when it was skipped, so every later exception with
				// the same text is also left out.
				visited.Add(inner.Message);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Check if there is at least one timeout exception or TLS timeout exception inside the exceptions tree.
		/// </summary>
		/// <param name="exception">Exception instance to check for timeout exceptions.</param>
		/// <returns>True if there's at least one timeout exception in exceptions tree.</returns>
		public static bool ContainsTimeout(this Exception exception)
		{
			for (; exception != null; exception = exception.InnerException)
			{
				if (IsTimeout(exception))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Checks if there is at least one cancellation exception inside the exceptions tree.
		/// </summary>
		/// <param name="exception">Exception instance to check for cancellation.</param>
		/// <returns>True if there is at least one cancellation exception in the exceptions tree, false if there was not found any.</returns>
		public static bool ContainsCancellation(this Exception exception)
		{
			for (; exception != null; exception = exception.InnerException)
			{
				if (IsCancellation(exception))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Checks whether exception is a timeout exception (socket, task, TLS)
		/// </summary>
		/// <param name="exception">Exception to check.</param>
		/// <returns>True if the exception is TimeoutException, TlsException with NetworkSessionExceptionStatus.Timeout or SocketException with SocketError.TimedOut.</returns>
		public static bool IsTimeout(this Exception exception)
		{
			if (exception is TimeoutException)
			{
				return true;
			}

			var tlsException = exception as TlsException;
			if (tlsException != null)
			{
				// Other TLS statuses are not counted as timeouts.
				if (tlsException.Status == NetworkSessionExceptionStatus.Timeout)
				{
					return true;
				}
			}
			var socketException = exception as SocketException;
			if (socketException != null)
			{
				if (socketException.SocketErrorCode == SocketError.TimedOut)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks whether exception is a cancellation exception (task cancelled, operation cancelled)
		/// </summary>
		/// <param name="exception">Exception to check.</param>
		/// <returns>True if the exception is OperationCanceledException or TaskCanceledException</returns>
		public static bool IsCancellation(this Exception exception)
		{
			// TaskCanceledException derives from OperationCanceledException, so the second test
			// alone already covers both.
			return exception is TaskCanceledException
				|| exception is OperationCanceledException;
		}

		/// <summary>
		/// Checks whether the exception was already handled by Rebex FTP Server.
		/// </summary>
		/// <param name="exception">The exception to check.</param>
		/// <returns>True if the exception was already handled, false if not.</returns>
		public static bool IsHandled(this Exception exception)
		{
			FtpSessionException ftpException = exception as FtpSessionException;

			return ftpException != null && ftpException.Handled;
		}

		/// <summary>
		/// Gets the main exception (=last aggregate exception). If there's some other exception in the list, or the exception has no inner exceptions, the original is returned.
		/// </summary>
		/// <param name="exception">Exception instance to get the main exception from</param>
		/// <returns>Last aggregate exception (= main exception), or original exception if there's no more deep aggregate exception</returns>
		public static Exception GetMainException(this Exception exception)
		{
			while (exception != null && exception.InnerException != null)
			{
				AggregateException agg = exception as AggregateException;
				if (agg != null)
				{
					// An aggregate with zero or several inners is returned as it is, because there
					// is no single main cause to pick.
					if (agg.InnerExceptions.Count != 1)
						break;
					exception = agg.InnerException;
				}
				else
				{
					// Unwrapping stops at the first exception that is not an aggregate, even when
					// it has an inner exception.
					break;
				}
			}
			return exception;
		}

		/// <summary>
		/// Returns the first exception of the given type from the exceptions tree.
		/// </summary>
		/// <typeparam name="TException">Type of the exception to find.</typeparam>
		/// <param name="exception">Exception to search.</param>
		/// <returns>First occurence of TException exception in the exceptions tree inside the given exception, or null if this type of exception was not found.</returns>
		public static TException FindException<TException>(this Exception exception)
			where TException : Exception
		{
			for (; exception != null; exception = exception.InnerException)
			{
				TException derived = exception as TException;
				if (derived != null)
					return derived;
			}
			return null;
		}

		/// <summary>
		/// Converts the string to quoted FTP string, unless it is a simple string.
		/// </summary>
		/// <param name="value">Value to quote.</param>
		/// <returns>Quoted value</returns>
		public static string QuoteFtp(this string value)
		{
			if (ListingFormat.IsPlain(value)) // simple strings are returned as they are
			{
				return value;
			}
			
			StringBuilder builder = new StringBuilder();
			ListingFormat.AppendEscaped(builder, value, false);
			return builder.ToString();
		}

		/// <summary>
		/// Converts the string to quoted FTP string including the enclosing quotes, unless it is a simple string without double quotes.
		/// </summary>
		/// <param name="value">Value to quote.</param>
		/// <returns>Quoted string</returns>
		public static string QuoteFtpWithBrackets(this string value)
		{
			// A simple value that contains '"' still goes through quoting, so its quote characters
			// get escaped.
			if (ListingFormat.IsPlain(value) && value.IndexOf('"') < 0) // simple strings without quote characters are returned as they are
			{
				return value;
			}

			StringBuilder builder = new StringBuilder();
			ListingFormat.AppendEscaped(builder, value, true);
			return builder.ToString();
		}

		/// <summary>
		/// Escapes a path for a quoted 257 or 250 reply: a CR becomes CR NUL so it cannot end the
		/// reply line, and each double quote is doubled, so a"b becomes a""b.
		/// </summary>
		/// <param name="path">Path to escape.</param>
		/// <returns>The escaped path, without enclosing quotes.</returns>
		public static string EscapePath(this string path)
		{
			return path.Replace("\r", "\r\0").Replace("\"", "\"\"");
		}

		/// <summary>
		/// Returns the name listing line of the item and writes it into the string builder given.
		/// </summary>
		/// <param name="fileInfo">File information to format the data to string from.</param>
		/// <param name="directoryIndent">True if indent of directory name should be used.</param>
		/// <param name="builder">Provided string buffer</param>
		/// <returns>Returns the string representing the FTP server line.</returns>
		public static string ToNameListLine(this ItemInfo fileInfo, bool directoryIndent, StringBuilder builder)
		{
			// The shared builder is cleared first, so the returned string holds only this item.
			builder.Length = 0;
			
			// directory indent only
			if (directoryIndent)
			{
				builder.Append(' ');
			}
			
			ListingFormat.AppendEscaped(builder, fileInfo.Name, false);
			return builder.ToString();
		}
		
		/// <summary>
		/// Returns the server lines for listing in unix ls format
		/// </summary>
		/// <param name="item">File object</param>
		/// <param name="currentTime">Current time.</param>
		/// <param name="userContext">Listing state.</param>
		/// <param name="directoryIndent">True if indent of directory name should be used.</param>
		/// <param name="builder">Provided string buffer</param>
		/// <returns>Returns the string representing the FTP server line.</returns>
		public static string ToLsLine(this ItemInfo item, DateTime currentTime, IUserContext userContext, bool directoryIndent, StringBuilder builder)
		{
			builder.Length = 0;
			if (directoryIndent) builder.Append(' ');
			
			ListingFormat.AppendLsLine(builder, item, currentTime, false, userContext, 1);
			
			return builder.ToString();
		}

		/// <summary>
		/// Returns the server lines for listing in MLST/MLSD format.
		/// </summary>
		/// <param name="item">File object</param>
		/// <param name="requestedFacts">File facts to compose the line from.</param>
		/// <param name="directoryIndent">True if indent of directory name should be used.</param>
		/// <param name="builder">Provided string buffer</param>
		/// <returns>Returns the string representing the FTP server line.</returns>
		public static string ToMlsxLine(this ItemInfo item, NamedMlsxFacts requestedFacts, bool directoryIndent, StringBuilder builder)
		{
			builder.Length = 0;
			if (directoryIndent)
			{
				builder.Append(' ');
			}
			WriteMlsdEntry(item, requestedFacts, builder);

			return builder.ToString();
		}

		/// <summary>
		/// Returns short form MLSD string
		/// </summary>
		/// <param name="item">File object</param>
		/// <param name="requestedFacts">File facts to compose the line from.</param>
		/// <returns>Returns the string representing the FTP server line.</returns>
		public static string ToMlstLine(this ItemInfo item, NamedMlsxFacts requestedFacts)
		{
			// MLST reply lines start with a space, so this one is always indented, unlike the MLSD
			// form with its flag.
			var builder = new StringBuilder(" "); // directory listing indent
			WriteMlsdEntry(item, requestedFacts, builder);
			return builder.ToString();
		}

		/// <summary>
		/// Writes one line describing the file in requested MLSx format.
		/// </summary>
		/// <param name="item">File object.</param>
		/// <param name="requestedFacts">File facts to compose the line from.</param>
		/// <param name="builder">StringBuilder to write the line to.</param>
		private static void WriteMlsdEntry(ItemInfo item, NamedMlsxFacts requestedFacts, StringBuilder builder)
		{
			// Facts are written in SupportedFacts order, not in the order the client asked for
			// them.
			for (int i = 0; i < MlstFacts.SupportedFacts.Length; i++)
			{
				var fact = MlstFacts.SupportedFacts[i];

				// fact has been requested
				if (!MlstFacts.HasFact(requestedFacts, fact))
					continue;

				string tag = MlstFacts.GetFactTag(fact);
				switch (fact)
				{
					case NamedMlsxFacts.Type:
						switch (item.Type)
						{
							case ItemType.File:		 builder.Append("Type=file;"); break;						
							case ItemType.Directory: builder.Append("Type=dir;");  break;
							// Any item that is neither a file nor a directory is reported as a
							// Unix block device.
							default:				 builder.Append("Type=OS.unix=blk;"); break;
						}
						break;
					case NamedMlsxFacts.Modify:
						// Times are converted to UTC because MLSx timestamps are UTC.
						StringBuilderUtil.AppendFormat(builder, "{0}={1:yyyyMMddHHmmss};", tag, item.Modified.ToUniversalTime());
						break;
					case NamedMlsxFacts.Create:
						StringBuilderUtil.AppendFormat(builder, "{0}={1:yyyyMMddHHmmss};", tag, item.Created.ToUniversalTime());
						break;
					case NamedMlsxFacts.Size:
						// do not show size for directories
						if (item.Type == ItemType.Directory)
							break;

						StringBuilderUtil.AppendFormat(builder, "{0}={1};", tag, item.Length);
						break;
					case NamedMlsxFacts.EAttributes:
						StringBuilderUtil.AppendFormat(builder, "{0}=0x{1:X8};", tag, (int)item.Attributes);
						break;
					default:
						break;
				}
			}
			// One space separates the facts from the name, and it is written even when no fact was
			// requested.
			builder.Append(' ');

			if (ListingFormat.IsPlain(item.Name))
			{
				builder.Append(item.Name);
			}
			else
			{
				ListingFormat.AppendEscaped(builder, item.Name, false);
			}
		}

		/// <summary>
		/// Checks whether the task was cancelled or failed because of a cancellation.
		/// </summary>
		public static bool WasCancelled(this Task originalTask)
		{
			if (originalTask == null)
			{
				throw new ArgumentNullException("originalTask");
			}
			// '&&' binds tighter than '||', so this reads as: cancelled, or faulted with a
			// cancellation somewhere in its chain.
			return originalTask.IsCanceled || originalTask.IsFaulted && ContainsCancellation(originalTask.Exception);
		}

		/// <summary>
		/// Checks whether the task failed because of a timeout.
		/// </summary>
		public static bool TimedOut(this Task originalTask)
		{
			if (originalTask == null)
			{
				throw new ArgumentNullException("originalTask");
			}
			// Task.Exception is an AggregateException; the chain walk follows only InnerException,
			// the first inner of each aggregate.
			return originalTask.IsFaulted && ContainsTimeout(originalTask.Exception);
		}

		/// <summary>
		/// All logging helpers swallow every exception, so a failing logger never breaks a session.
		/// </summary>
		public static void LogVerbose(this IObjectLogWriter logger, string message)
		{
			try
			{
				logger.Write(LogLevel.Verbose, "Info", message);
			}
			catch (Exception)
			{
			}
		}

		public static void LogVerbose(this IObjectLogWriter logger, string format, object arg)
		{
			try
			{
				LogUtil.WriteFormat(logger, LogLevel.Verbose, "Info", format, arg);
			}
			catch (Exception)
			{
			}
		}

		public static void LogVerboseData(this IObjectLogWriter logger, string message, ArraySegment<byte> data)
		{
			try
			{
				LogUtil.WriteData(logger, LogLevel.Verbose, "Info", message, data);
			}
			catch (Exception)
			{
			}
		}

		public static void LogDebug(this IObjectLogWriter logger, string message)
		{
			try
			{
				logger.Write(LogLevel.Debug, "Info", message);
			}
			catch (Exception)
			{
			}
		}

		public static void LogDebug(this IObjectLogWriter logger, string format, object arg)
		{
			try
			{
				LogUtil.WriteFormat(logger, LogLevel.Debug, "Info", format, arg);
			}
			catch (Exception)
			{
			}
		}

		public static void LogDebug(this IObjectLogWriter logger, string format, object arg1, object arg2)
		{
			try
			{
				LogUtil.WriteFormat(logger, LogLevel.Debug, "Info", format, arg1, arg2);
			}
			catch (Exception)
			{
			}
		}

		public static void LogDebugInArea(this IObjectLogWriter logger, string area, string message)
		{
			try
			{
				logger.Write(LogLevel.Debug, area, message);
			}
			catch (Exception)
			{
			}
		}

		public static void LogDebugInArea(this IObjectLogWriter logger, string area, string format, object arg)
		{
			try
			{
				LogUtil.WriteFormat(logger, LogLevel.Debug, area, format, arg);
			}
			catch (Exception)
			{
			}
		}

		public static void LogInfo(this IObjectLogWriter logger, string message)
		{
			try
			{
				logger.Write(LogLevel.Info, "Info", message);
			}
			catch (Exception)
			{
			}
		}

		public static void LogInfo(this IObjectLogWriter logger, string format, object arg)
		{
			try
			{
				LogUtil.WriteFormat(logger, LogLevel.Info, "Info", format, arg);
			}
			catch (Exception)
			{
			}
		}

		public static void LogInfo(this IObjectLogWriter logger, string format, object arg1, object arg2)
		{
			try
			{
				LogUtil.WriteFormat(logger, LogLevel.Info, "Info", format, arg1, arg2);
			}
			catch (Exception)
			{
			}
		}

		public static void LogError(this IObjectLogWriter logger, string message)
		{
			try
			{
				logger.Write(LogLevel.Error, "Info", message);
			}
			catch (Exception)
			{
			}
		}

		public static void LogError(this IObjectLogWriter logger, string format, object arg)
		{
			try
			{
				LogUtil.WriteFormat(logger, LogLevel.Error, "Info", format, arg);
			}
			catch (Exception)
			{
			}
		}

		public static void Log(this IObjectLogWriter logger, LogLevel level, string message)
		{
			try
			{
				logger.Write(level, "Info", message);
			}
			catch (Exception)
			{
			}
		}

		public static void Log(this IObjectLogWriter logger, LogLevel level, string format, object arg)
		{
			try
			{
				LogUtil.WriteFormat(logger, level, "Info", format, arg);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Logs the exception; brief form is used unless the lowest level is enabled.
		/// </summary>
		public static void LogException(this IObjectLogWriter logger, LogLevel level, string format, Exception exception, bool brief = true)
		{
			try
			{
				if (LogUtil.IsEnabled(logger, level))
				{
					// At the lowest level (Verbose) the full exception with its stack trace is
					// logged even when brief was asked for.
					string details = brief && !LogUtil.IsEnabled(logger, LogLevel.Verbose)
						? ToShortString(GetMainException(exception))
						: GetMainException(exception).ToString();
					LogUtil.WriteFormat(logger, level, "Info", format, details);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns a logger writing to the given area, with levels lowered by the given shift.
		/// </summary>
		public static IObjectLogWriter WithArea(this IObjectLogWriter logger, string area, int levelShift = 0)
		{
			return new AreaLogWriter(logger, area, levelShift);
		}

		private class AreaLogWriter : IObjectLogWriter
		{
			private readonly ILogWriter writer;
			private readonly IObjectLog internalWriter;
			private readonly string area;
			private readonly int levelShift;

			public AreaLogWriter(IObjectLogWriter logger, string area, int levelShift)
			{
				writer = logger;
				internalWriter = logger;
				this.area = area;
				this.levelShift = levelShift;
			}

			LogLevel ILogWriter.Level
			{
				get
				{
					return writer.Level;
				}
				set
				{
					// The level is read-only here, because it always comes from the wrapped
					// writer.
					throw new InvalidOperationException("Setting level is not supported.");
				}
			}

			LogLevel IObjectLog.Level
			{
				get
				{
					return internalWriter.Level;
				}
			}

			private LogLevel ShiftLevel(LogLevel level)
			{
				if (levelShift > 0)
				{
					// A positive shift lowers levels: with shift 1, Debug is written one step
					// lower. A zero or negative shift leaves levels as they are.
					return (LogLevel)((int)level - levelShift);
				}
				return level;
			}

			public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
			{
				// The 'area' argument is ignored; every message goes out under this wrapper's own
				// area.
				writer.Write(ShiftLevel(level), objectType, objectId, this.area, message);
			}

			public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
			{
				writer.Write(ShiftLevel(level), objectType, objectId, this.area, message, buffer, offset, length);
			}

			public void Write(LogLevel level, string area, string message)
			{
				internalWriter.Write(ShiftLevel(level), this.area, message);
			}

			public void Write(LogLevel level, string area, string message, byte[] buffer, int offset, int length)
			{
				internalWriter.Write(ShiftLevel(level), this.area, message, buffer, offset, length);
			}
		}
	}
}
