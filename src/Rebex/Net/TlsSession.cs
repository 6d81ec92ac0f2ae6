namespace Rebex.Net
{
	/// <summary>
	/// The TLS session of a connection whose handshake has completed.
	/// SslStream tells neither the TLS 1.2 session ID nor the TLS 1.3 ticket the client resumed,
	/// so both read as unknown (null) here; none is invented.
	/// </summary>
	public sealed class TlsSession
	{
		private readonly TicketStore tickets = new TicketStore();

		internal TlsSession()
		{
		}

		/// <summary>
		/// Gets the session ID as text, or null when unknown (always, over SslStream).
		/// </summary>
		internal string SessionId
		{
			get { return null; }
		}

		/// <summary>
		/// Gets the TLS 1.3 pre-shared keys (session tickets) of this session.
		/// </summary>
		internal TicketStore PreSharedKeys
		{
			get { return this.tickets; }
		}

		/// <summary>
		/// TLS 1.3 pre-shared keys of a session, looked up by PSK identity.
		/// </summary>
		internal sealed class TicketStore
		{
			/// <summary>
			/// Returns the pre-shared key the client resumed with under the given identity (null for
			/// any), or null when unknown: SslStream does not tell it, so this is always null.
			/// </summary>
			internal PreSharedKey GetPreSharedKey(string identity)
			{
				return null;
			}
		}

		/// <summary>
		/// A TLS 1.3 pre-shared key and the ticket it came from.
		/// </summary>
		internal sealed class PreSharedKey
		{
			private readonly SessionTicket ticket;

			internal PreSharedKey(SessionTicket ticket)
			{
				this.ticket = ticket;
			}

			/// <summary>
			/// Gets the session ticket.
			/// </summary>
			internal SessionTicket Ticket
			{
				get { return this.ticket; }
			}
		}

		/// <summary>
		/// A TLS 1.3 session ticket issued by this server.
		/// </summary>
		internal sealed class SessionTicket
		{
			private readonly int id;

			internal SessionTicket(int id)
			{
				this.id = id;
			}

			/// <summary>
			/// Gets the ticket's ID (compared with the ID the control connection issued).
			/// </summary>
			internal int Id
			{
				get { return this.id; }
			}
		}
	}
}
