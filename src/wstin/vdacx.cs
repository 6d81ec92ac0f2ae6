namespace wstin
{
	/// <summary>
	/// An outgoing channel.
	/// </summary>
	internal interface vdacx
	{
		/// <summary>
		/// Whether the channel is closing.
		/// </summary>
		bool kkzrl { get; }

		/// <summary>
		/// Channel id.
		/// </summary>
		int wrtri { get; }

		/// <summary>
		/// Sends data; returns the number of bytes sent.
		/// </summary>
		int ncpam(byte[] buffer, int offset, int count);

		/// <summary>
		/// Sends data of the given type; returns the number of bytes sent.
		/// </summary>
		int mbjjv(int dataType, byte[] buffer, int offset, int count);

		/// <summary>
		/// Adjusts the receive window.
		/// </summary>
		void blyln();

		/// <summary>
		/// Closes the channel with an optional exit code.
		/// </summary>
		void fzobu(int? exitCode);

		/// <summary>
		/// Signals the end of the data.
		/// </summary>
		void rbhqa();
	}
}
