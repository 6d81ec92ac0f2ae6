using System;
using System.Net;
using wstin;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// A client session as the server and its users' code see it.
	/// </summary>
	public class ServerSession
	{
		private readonly IServerSession connection;

		internal ServerSession(IServerSession connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}
			this.connection = connection;
		}

		/// <summary>
		/// Gets the session id.
		/// </summary>
		public int Id
		{
			get
			{
				return this.connection.Id;
			}
		}

		/// <summary>
		/// Gets or sets a value the server attached to the session when it accepted the connection.
		/// </summary>
		public object Context { get; set; }

		/// <summary>
		/// Gets the client's end point.
		/// </summary>
		public EndPoint ClientEndPoint
		{
			get
			{
				return this.connection.RemoteEndPoint;
			}
		}

		/// <summary>
		/// Closes the session.
		/// </summary>
		public void Close()
		{
			this.connection.Close();
		}
	}
}
