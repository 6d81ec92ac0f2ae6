using System;
using System.Net;

namespace wstin
{
	/// <summary>
	/// A server session as the server sees it.
	/// </summary>
	internal interface bphfd
	{
		/// <summary>
		/// The logged-in user, or null.
		/// </summary>
		object dauuo { get; }

		/// <summary>
		/// The session state.
		/// </summary>
		xyfar agpao { get; }

		/// <summary>
		/// When the session started.
		/// </summary>
		DateTime wftzb { get; }

		/// <summary>
		/// When the session was last active.
		/// </summary>
		DateTime kwebp { get; }

		/// <summary>
		/// Session id.
		/// </summary>
		int iuvrk { get; }

		/// <summary>
		/// The client's end point.
		/// </summary>
		EndPoint bbsco { get; }

		/// <summary>
		/// The server's end point.
		/// </summary>
		EndPoint joacz { get; }

		/// <summary>
		/// The client's name (client software or remote end point).
		/// </summary>
		string dunsx { get; set; }

		/// <summary>
		/// The public session object bound to this session.
		/// </summary>
		object ydwdp { get; set; }

		/// <summary>
		/// The session's channels.
		/// </summary>
		fffhi[] wiayn();

		/// <summary>
		/// Closes the session.
		/// </summary>
		void xkjja();
	}
}
