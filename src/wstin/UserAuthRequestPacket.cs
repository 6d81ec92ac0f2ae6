/*
 * Builds and parses user authentication requests: user name, service name and method name,
 * followed by fields that depend on the method. Each constructor or CreateGssapiWithMic sets one
 * method and its fields, and tkdal writes only that method's fields, falling back to "none". The
 * reader constructor parses the password, publickey and both GSSAPI layouts, and wraps any failure
 * in an SshException.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Protocols.Ssh;
using Rebex.Security.Cryptography;
using Rebex.Text;

namespace wstin
{
	/// <summary>
	/// Represents an SSH_MSG_USERAUTH_REQUEST packet.
	/// </summary>
	internal class UserAuthRequestPacket : aejqo
	{
		private string userName;
		private string serviceName;
		private string method;
		private string password;
		private string newPassword;
		private string[] submethods;
		private string algorithm;
		private byte[] publicKey;
		private byte[] signature;
		private ObjectIdentifier[] mechanisms;
		private byte[] gssapiData;

		// ----------------------
		// aejqo: Write() method
		// ----------------------

		protected override void tkdal(lvouk writer)
		{
			writer.xmhlt(userName);
			writer.xmhlt(serviceName);

			// A method outside the listed cases, including "none", writes only the name "none".
			switch(method)
			{
				case "password":
					writer.xmhlt(method);
					// The flag comes before the password and tells the reader whether a new
					// password follows; e.g. a change request writes true, the old password, then
					// the new one.
					writer.llgkl(this.newPassword != null);
					writer.xmhlt(password);
					if(newPassword != null) writer.xmhlt(newPassword);
					break;

				case "publickey":
					writer.xmhlt(method);
					// The flag tells whether a signature follows the key blob; with a null
					// signature only the algorithm and key are written.
					writer.llgkl(this.signature != null);
					writer.xmhlt(algorithm);
					writer.laoxw(publicKey);
					if(signature != null) writer.laoxw(signature);
					break;

				case "keyboard-interactive":
					writer.xmhlt(method);
					writer.xmhlt("");
					writer.ydotb(submethods);
					break;

				case "gssapi-keyex":
					writer.xmhlt(method);
					writer.laoxw(gssapiData);
					break;

				case "gssapi-with-mic":
					writer.xmhlt(method);
					// The mechanism count precedes the encoded identifiers so the reader knows how
					// many to read.
					writer.xmjtc(mechanisms.Length);
					foreach(ObjectIdentifier oid in mechanisms)
					{
						writer.laoxw(oid.Encode());
					}
					break;

				default:
					writer.xmhlt("none");
					break;
			}
		}

		// ---------------
		// Factory methods
		// ---------------

		public UserAuthRequestPacket(string userName, string serviceName)
			: base(bmbrv.lzwhp)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.method = "none";
		}

		public static UserAuthRequestPacket CreateGssapiWithMic(string userName, string serviceName, ObjectIdentifier[] mechanisms)
		{
			// The object initializer runs after the constructor has set method to "none", so the
			// method given here replaces it.
			return new UserAuthRequestPacket(userName, serviceName)
			{
				method = "gssapi-with-mic",
				mechanisms = mechanisms
			};
		}

		public UserAuthRequestPacket(string userName, string serviceName, string password)
			: base(bmbrv.lzwhp)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.method = "password";
			this.password = password;
		}

		public UserAuthRequestPacket(string userName, string serviceName, byte[] gssapiData)
			: base(bmbrv.lzwhp)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.method = "gssapi-keyex";
			this.gssapiData = gssapiData;
		}

		public UserAuthRequestPacket(string userName, string serviceName, string[] submethods)
			: base(bmbrv.lzwhp)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.method = "keyboard-interactive";
			this.submethods = submethods;
		}

		public UserAuthRequestPacket(string userName, string serviceName, string algorithm, byte[] publicKey, byte[] signature)
			: base(bmbrv.lzwhp)
		{
			this.userName = userName;
			this.serviceName = serviceName;
			this.method = "publickey";
			this.algorithm = algorithm;
			this.publicKey = publicKey;
			this.signature = signature;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UserAuthRequestPacket"/> class
		/// with data from an incoming packet.
		/// </summary>
		public UserAuthRequestPacket(lvouk reader)
			: base(bmbrv.lzwhp)
		{
			try
			{
				this.userName = reader.rvdfe();
				this.serviceName = reader.rvdfe();
				this.method = reader.rvdfe();

				// Unrecognised methods, including keyboard-interactive, read nothing more and
				// leave the method-specific fields null.
				switch(method)
				{
					case "password":
						bool hasNewPassword = reader.wgvqw();
						this.password = reader.rvdfe();
						// The new password is read only when the flag before it was true.
						if(hasNewPassword) this.newPassword = reader.rvdfe();
						break;

					case "publickey":
						bool hasSignature = reader.wgvqw();
						this.algorithm = reader.rvdfe();
						this.publicKey = reader.hpmqw();
						if(hasSignature) this.signature = reader.hpmqw();
						break;

					case "gssapi-keyex":
						this.gssapiData = reader.hpmqw();
						break;

					case "gssapi-with-mic":
						int n = reader.jayvy();
						// The count is capped at 255 before the array is allocated, so a large
						// value read from the packet fails before any allocation; the catch below
						// wraps this like other parse errors.
						if (n > 255) throw new SshException(false, uvwot.svrwf, "Too many mechanisms.");

						this.mechanisms = new ObjectIdentifier[n];
						// n counts the remaining mechanisms down while i indexes the array upward;
						// e.g. n = 2 fills mechanisms[0] and mechanisms[1].
						for (int i = 0; n > 0; n--, i++)
						{
							var data = reader.hpmqw();
							mechanisms[i] = ObjectIdentifier.Parse(data);
						}
						break;

					case "none":
						break;
				}
			}
			catch(Exception e)
			{
				// Any reader or parse failure surfaces as one SshException with the original as
				// its inner exception.
				throw new SshException(false, uvwot.svrwf, "Error while parsing packet.", e);
			}
		}

		/// <summary>
		/// Username.
		/// </summary>
		public string UserName
		{
			get { return this.userName; }
		}

		/// <summary>
		/// Next SSH service.
		/// </summary>
		public string ServiceName
		{
			get { return this.serviceName; }
		}

		/// <summary>
		/// Authentication method.
		/// </summary>
		public string Method
		{
			get { return this.method; }
		}

		/// <summary>
		/// Password (authentication).
		/// </summary>
		public string Password
		{
			get { return this.password; }
		}

		/// <summary>
		/// New password (password change).
		/// </summary>
		public string NewPassword
		{
			get { return this.newPassword; }
		}

		/// <summary>
		/// Signature algorithm.
		/// </summary>
		public string Algorithm
		{
			get { return this.algorithm; }
		}

		/// <summary>
		/// Public key.
		/// </summary>
		public byte[] PublicKey
		{
			get { return this.publicKey; }
		}

		/// <summary>
		/// Signature.
		/// </summary>
		public byte[] Signature
		{
			get { return this.signature; }
		}

		/// <summary>
		/// GSSAPI provider.
		/// </summary>
		public byte[] GssapiData
		{
			get { return this.gssapiData; }
		}

		/// <summary>
		/// GSSAPI mechanisms.
		/// </summary>
		public IEnumerable<ObjectIdentifier> Mechanisms
		{
			// Returns the array itself, which is null for methods other than gssapi-with-mic.
			get { return this.mechanisms; }
		}
	}
}
