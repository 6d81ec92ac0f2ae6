namespace wstin
{
	/// <summary>
	/// TLS 1.3 session ticket settings of the former TLS engine. SslStream issues and keeps its
	/// own tickets, so these values have no effect.
	/// </summary>
	internal sealed class SessionTicketSettings
	{
		public SessionTicketSettings(int value1, int value2, int value3)
		{
		}
	}
}
