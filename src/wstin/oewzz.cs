using Rebex;

namespace wstin
{
	/// <summary>
	/// Level checks and formatted writes for a log that may be null.
	/// </summary>
	internal static class oewzz
	{
		/// <summary>
		/// Whether the log exists and writes messages of the given level.
		/// </summary>
		public static bool uhhti(knkmb log, LogLevel level)
		{
			return log != null && level >= log.Level;
		}

		/// <summary>
		/// Formats and writes a message with one argument if the level is enabled.
		/// </summary>
		public static void wnncc(knkmb log, LogLevel level, string area, string format, object arg0)
		{
			if (uhhti(log, level))
			{
				log.dqqnm(level, area, iynlj.lhuii(format, arg0));
			}
		}

		/// <summary>
		/// Formats and writes a message with two arguments if the level is enabled.
		/// </summary>
		public static void djnje(knkmb log, LogLevel level, string area, string format, object arg0, object arg1)
		{
			if (uhhti(log, level))
			{
				log.dqqnm(level, area, iynlj.alhad(format, arg0, arg1));
			}
		}

		/// <summary>
		/// Writes a message with a block of data if the level is enabled.
		/// </summary>
		public static void noyvl(knkmb log, LogLevel level, string area, string message, mqceo<byte> data)
		{
			if (uhhti(log, level))
			{
				log.dpfef(level, area, message, data.Array, data.Offset, data.Count);
			}
		}
	}
}
