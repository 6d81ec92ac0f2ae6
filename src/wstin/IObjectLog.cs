using Rebex;

namespace wstin
{
	/// <summary>
	/// A log bound to one object: messages carry only level, area and text.
	/// </summary>
	internal interface IObjectLog
	{
		/// <summary>
		/// The lowest level written.
		/// </summary>
		LogLevel Level { get; }

		/// <summary>
		/// Writes a message.
		/// </summary>
		void Write(LogLevel level, string area, string message);

		/// <summary>
		/// Writes a message together with a block of data.
		/// </summary>
		void Write(LogLevel level, string area, string message, byte[] buffer, int offset, int length);
	}
}
