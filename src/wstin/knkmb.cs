using Rebex;

namespace wstin
{
	/// <summary>
	/// A log bound to one object: messages carry only level, area and text.
	/// </summary>
	internal interface knkmb
	{
		/// <summary>
		/// The lowest level written.
		/// </summary>
		LogLevel Level { get; }

		/// <summary>
		/// Writes a message.
		/// </summary>
		void dqqnm(LogLevel level, string area, string message);

		/// <summary>
		/// Writes a message together with a block of data.
		/// </summary>
		void dpfef(LogLevel level, string area, string message, byte[] buffer, int offset, int length);
	}
}
