using System;

namespace Rebex
{
	/// <summary>
	/// Receives the server's log messages.
	/// </summary>
	public interface ILogWriter
	{
		/// <summary>
		/// The lowest level written.
		/// </summary>
		LogLevel Level { get; set; }

		/// <summary>
		/// Writes a message of the object with the given type and id.
		/// </summary>
		void Write(LogLevel level, Type objectType, int objectId, string area, string message);

		/// <summary>
		/// Writes a message together with a block of data.
		/// </summary>
		void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length);
	}
}
