using System;

namespace wstin
{
	/// <summary>
	/// A channel of a server session.
	/// </summary>
	internal interface fffhi
	{
		/// <summary>
		/// Channel name.
		/// </summary>
		string jrxxe { get; }

		/// <summary>
		/// When the channel was opened.
		/// </summary>
		DateTime wszbf { get; }

		/// <summary>
		/// Bytes received.
		/// </summary>
		long cxnwc { get; }

		/// <summary>
		/// Bytes sent.
		/// </summary>
		long sotpa { get; }

		/// <summary>
		/// The subsystem running on the channel, or null.
		/// </summary>
		xwrwn dtznp { get; }
	}
}
