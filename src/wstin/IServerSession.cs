using System;
using System.Net;

namespace wstin
{
	/// <summary>
	/// A server session as the server sees it.
	/// </summary>
	internal interface IServerSession
	{
		/// <summary>
		/// The logged-in user, or null.
		/// </summary>
		object User { get; }

		/// <summary>
		/// The session state.
		/// </summary>
		ServerSessionState State { get; }

		/// <summary>
		/// When the session started.
		/// </summary>
		DateTime StartTime { get; }

		/// <summary>
		/// When the session was last active.
		/// </summary>
		DateTime LastActivity { get; }

		/// <summary>
		/// Session id.
		/// </summary>
		int Id { get; }

		/// <summary>
		/// The client's end point.
		/// </summary>
		EndPoint RemoteEndPoint { get; }

		/// <summary>
		/// The server's end point.
		/// </summary>
		EndPoint LocalEndPoint { get; }

		/// <summary>
		/// The client's name (client software or remote end point).
		/// </summary>
		string ClientName { get; set; }

		/// <summary>
		/// The public session object bound to this session.
		/// </summary>
		object Session { get; set; }

		/// <summary>
		/// The session's channels.
		/// </summary>
		IChannelInfo[] GetChannels();

		/// <summary>
		/// Closes the session.
		/// </summary>
		void Close();
	}
}
