using System;

namespace wstin
{
	/// <summary>
	/// A channel of a server session.
	/// </summary>
	internal interface IChannelInfo
	{
		/// <summary>
		/// Channel name.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// When the channel was opened.
		/// </summary>
		DateTime StartTime { get; }

		/// <summary>
		/// Bytes received.
		/// </summary>
		long BytesReceived { get; }

		/// <summary>
		/// Bytes sent.
		/// </summary>
		long BytesSent { get; }

		/// <summary>
		/// The subsystem running on the channel, or null.
		/// </summary>
		ISubsystem Subsystem { get; }
	}
}
