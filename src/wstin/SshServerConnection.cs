/*
 * Server-side SSH connection that takes its host keys and settings from the provider passed in.
 * sdmbo first looks up the host key for the negotiated host key algorithm, then picks a key
 * exchange implementation by algorithm name. nuasl creates the handler that receives the current
 * CustomText, and CreateService accepts only the ssh-connection service.
 */
using System;
using System.Net.Sockets;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;

namespace wstin
{
	/// <summary>
	/// Represents an SSH server connection.
	/// </summary>
	internal class SshServerConnection : dlgpk
	{
		// configuration
		private readonly wwzbx provider;

		// internals
		private int customValue;
		private string customText;

		// -----------
		// Constructor
		// -----------

		internal SshServerConnection(Socket socket, Type sourceType, int sessionId, int timeout, wwzbx provider, SshParameters parameters)
			: base(socket, sourceType, sessionId, timeout, dxnqc.cafev, parameters)
		{
			if(socket == null) throw new ArgumentNullException("socket");
			if(provider == null) throw new ArgumentNullException("provider");
			this.provider = provider;
		}

		// --------------------------
		// Connection-type properties
		// --------------------------

		internal override bool vfpqg
		{
			get { return provider.qkqnc; }
		}

		// -----------------
		// Algorithm factory
		// -----------------

		internal override vhyir nihst(string name, bool outgoing)
		{
			// Each call builds a new vhyir from provider.hlbfr(), passing the name and direction
			// through.
			return new vhyir(provider.hlbfr(), this, dxnqc.cafev, name, outgoing);
		}

		internal override jgatu sdmbo(string algorithm, string hostKeyAlgorithm)
		{
			dceys factory = provider.hlbfr();
			nslnv key = factory.eaoir(hostKeyAlgorithm);
			// The key is looked up before the algorithm is checked, so a missing host key throws
			// even for an unsupported algorithm name.
			if(key == null) throw new SshException(false, uvwot.mdqyu, "Server key not found.");

			switch(algorithm)
			{
				// Each elliptic-curve name maps to an object identifier and a bit size passed to
				// onprv; both curve25519 names share one entry.
				case "ecdh-sha2-nistp256":
					return new onprv(this, factory, key, "1.2.840.10045.3.1.7", 256);

				case "ecdh-sha2-nistp384":
					return new onprv(this, factory, key, "1.3.132.0.34", 384);

				case "ecdh-sha2-nistp521":
					return new onprv(this, factory, key, "1.3.132.0.35", 521);

				case "ecdh-sha2-1.3.132.0.10":
					return new onprv(this, factory, key, "1.3.132.0.10", 256);

				case "curve25519-sha256":
				case "curve25519-sha256@libssh.org":
					return new onprv(this, factory, key, "1.3.101.110", 256);

				// Both group-exchange names use the lupmj constructor without a group number,
				// while the fixed-group names pass one, with group1 passing 2.
				case "diffie-hellman-group-exchange-sha256":
				case "diffie-hellman-group-exchange-sha1":
					return new lupmj(this, factory, key);

				case "diffie-hellman-group1-sha1":
					return new lupmj(this, factory, key, 2);

				case "diffie-hellman-group14-sha256":
				case "diffie-hellman-group14-sha1":
					return new lupmj(this, factory, key, 14);

				case "diffie-hellman-group15-sha512":
					return new lupmj(this, factory, key, 15);

				case "diffie-hellman-group16-sha512":
					return new lupmj(this, factory, key, 16);

				case "diffie-hellman-group17-sha512":
					return new lupmj(this, factory, key, 17);

				case "diffie-hellman-group18-sha512":
					return new lupmj(this, factory, key, 18);

				// Any other name yields null rather than an exception.
				default:
					return null;
			}
		}

		internal override efzin nuasl()
		{
			kfrnp handler = new kfrnp(this, provider, null);
			// The handler is created with the current CustomText value, so a later change to
			// CustomText does not reach a handler that already exists.
			handler.fxoqa(customText);
			return handler;
		}

		/// <summary>
		/// Only "ssh-connection" is accepted; any other name throws an SshException marked as
		/// public, otherwise a new idnrk is built from the given context.
		/// </summary>
		internal iuweq CreateService(string serviceName, wiekv context)
		{
			// kontrola, zda služba vyžadující autentizaci je dostupná či nikoliv
			if (serviceName != "ssh-connection") throw new SshException(true, uvwot.wgfuo, "Service not supported by the server.");

			return new idnrk(context);
		}

		#region IMPLEMENTATION DETAILS

		public int CustomValue
		{
			get { return customValue; }
			set { customValue = value; }
		}

		public string CustomText
		{
			get { return customText; }
			set { customText = value; }
		}

		#endregion IMPLEMENTATION DETAILS
	}
}
