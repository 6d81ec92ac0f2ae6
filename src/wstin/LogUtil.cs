using System;
using Rebex;

namespace wstin
{
	/// <summary>
	/// Level checks and formatted writes for a log that may be null.
	/// </summary>
	internal static class LogUtil
	{
		/// <summary>
		/// Whether the log exists and writes messages of the given level.
		/// </summary>
		public static bool IsEnabled(IObjectLog log, LogLevel level)
		{
			return log != null && level >= log.Level;
		}

		/// <summary>
		/// Formats and writes a message with one argument if the level is enabled.
		/// </summary>
		public static void WriteFormat(IObjectLog log, LogLevel level, string area, string format, object arg0)
		{
			if (IsEnabled(log, level))
			{
				log.Write(level, area, StringUtil.Format(format, arg0));
			}
		}

		/// <summary>
		/// Formats and writes a message with two arguments if the level is enabled.
		/// </summary>
		public static void WriteFormat(IObjectLog log, LogLevel level, string area, string format, object arg0, object arg1)
		{
			if (IsEnabled(log, level))
			{
				log.Write(level, area, StringUtil.Format(format, arg0, arg1));
			}
		}

		/// <summary>
		/// Writes a message with a block of data if the level is enabled.
		/// </summary>
		public static void WriteData(IObjectLog log, LogLevel level, string area, string message, ArraySegment<byte> data)
		{
			if (IsEnabled(log, level))
			{
				log.Write(level, area, message, data.Array, data.Offset, data.Count);
			}
		}
	}
}
