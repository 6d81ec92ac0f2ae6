using System;
using Rebex.Security.Certificates;
using wstin;

namespace Rebex.Net
{
	/// <summary>
	/// Parameters of a TLS connection.
	/// </summary>
	public class TlsParameters
	{
		private TlsConnectionEnd entity;
		private TlsVersion version;
		private TlsOptions options;
		private int sessionCacheSize;
		private bool serverFlag;
		private SessionTicketSettings ticketSettings;
		private bool controlChannel;
		private CertificateChain[] certificates;

		/// <summary>
		/// Creates parameters for TLS 1.2 and TLS 1.3.
		/// </summary>
		public TlsParameters()
		{
			this.entity = TlsConnectionEnd.Client;
			this.version = TlsVersion.TLS12 | TlsVersion.TLS13;
		}

		/// <summary>
		/// Gets or sets the side of the connection. TlsSocket always acts as the server.
		/// </summary>
		public TlsConnectionEnd Entity
		{
			get { return this.entity; }
			set { this.entity = value; }
		}

		/// <summary>
		/// Gets or sets the protocol versions that may be negotiated.
		/// </summary>
		public TlsVersion Version
		{
			get { return this.version; }
			set { this.version = value; }
		}

		/// <summary>
		/// Gets or sets the options.
		/// </summary>
		public TlsOptions Options
		{
			get { return this.options; }
			set { this.options = value; }
		}

		// SessionCacheSize, wjhzf, TicketSettings and IsControlChannel tune the former TLS engine;
		// SslStream has no counterpart, so they are kept and copied but change nothing.

		/// <summary>
		/// Gets or sets an engine setting that SslStream does not offer (kept, not applied).
		/// </summary>
		internal int SessionCacheSize
		{
			get { return this.sessionCacheSize; }
			set { this.sessionCacheSize = value; }
		}

		/// <summary>
		/// Gets or sets an engine setting that SslStream does not offer (kept, not applied).
		/// </summary>
		internal bool wjhzf
		{
			get { return this.serverFlag; }
			set { this.serverFlag = value; }
		}

		/// <summary>
		/// Gets or sets the TLS 1.3 ticket settings (kept, not applied: SslStream issues its own tickets).
		/// </summary>
		internal SessionTicketSettings TicketSettings
		{
			get { return this.ticketSettings; }
			set { this.ticketSettings = value; }
		}

		/// <summary>
		/// Gets or sets whether the parameters serve a control channel (kept, not applied).
		/// </summary>
		internal bool IsControlChannel
		{
			get { return this.controlChannel; }
			set { this.controlChannel = value; }
		}

		/// <summary>
		/// Gets or sets the server's certificate chains; the handshake picks one by the client's
		/// server name, or the first.
		/// </summary>
		internal CertificateChain[] Certificates
		{
			get { return this.certificates; }
			set { this.certificates = value; }
		}

		/// <summary>
		/// Returns a copy of these parameters.
		/// </summary>
		public TlsParameters Clone()
		{
			TlsParameters clone = (TlsParameters)this.MemberwiseClone();
			if (this.certificates != null)
			{
				clone.certificates = (CertificateChain[])this.certificates.Clone();
			}
			return clone;
		}
	}
}
