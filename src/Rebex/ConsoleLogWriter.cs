using System;
using System.Globalization;
using System.Text;

namespace Rebex
{
	/// <summary>
	/// Writes log messages to the console's standard output, one line per message.
	/// </summary>
	public class ConsoleLogWriter : ILogWriter
	{
		/// <summary>
		/// Creates a writer that writes messages of the given level and above.
		/// </summary>
		public ConsoleLogWriter(LogLevel level)
		{
			this.Level = level;
		}

		/// <summary>
		/// Gets or sets the lowest level written.
		/// </summary>
		public LogLevel Level { get; set; }

		/// <summary>
		/// Writes a message.
		/// </summary>
		public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			if (level < this.Level)
			{
				return;
			}
			Console.Out.WriteLine(FormatLine(level, objectType, objectId, area, message));
		}

		/// <summary>
		/// Writes a message followed by the given bytes in hexadecimal.
		/// </summary>
		public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
		{
			if (level < this.Level)
			{
				return;
			}
			StringBuilder line = new StringBuilder(FormatLine(level, objectType, objectId, area, message));
			if (buffer != null && length > 0)
			{
				line.Append(' ');
				line.Append(Convert.ToHexString(buffer, offset, length));
			}
			Console.Out.WriteLine(line.ToString());
		}

		private static string FormatLine(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			string typeName = (objectType != null) ? objectType.Name : "-";
			return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}({3}) {4}: {5}",
				DateTime.Now, level.ToString().ToUpperInvariant(), typeName, objectId, area, message);
		}
	}
}
