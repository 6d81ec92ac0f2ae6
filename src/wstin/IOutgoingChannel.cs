namespace wstin
{
	/// <summary>
	/// An outgoing channel.
	/// </summary>
	internal interface IOutgoingChannel
	{
		/// <summary>
		/// Whether the channel is closing.
		/// </summary>
		bool IsClosing { get; }

		/// <summary>
		/// Channel id.
		/// </summary>
		int Id { get; }

		/// <summary>
		/// Sends data; returns the number of bytes sent.
		/// </summary>
		int Send(byte[] buffer, int offset, int count);

		/// <summary>
		/// Sends data of the given type; returns the number of bytes sent.
		/// </summary>
		int SendData(int dataType, byte[] buffer, int offset, int count);

		/// <summary>
		/// Adjusts the receive window.
		/// </summary>
		void AdjustWindow();

		/// <summary>
		/// Closes the channel with an optional exit code.
		/// </summary>
		void Close(int? exitCode);

		/// <summary>
		/// Signals the end of the data.
		/// </summary>
		void SendEof();
	}
}
