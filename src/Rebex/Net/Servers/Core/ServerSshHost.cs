/*
 * Hosts SSH connections for a server. Each accepted socket gets a connection id, an SSH session
 * provider and a ServerSession. The session is tracked in a dictionary guarded by syncroot until
 * the provider reports closing or fails. Hosted modules are registered as SSH subsystems by name,
 * and channel requests for subsystems and tunneling are routed to them. The nested HostingContext
 * serves the provider during negotiation: it lists algorithms, builds key exchange, cipher, MAC
 * and hash objects from SshParameters, and wraps the server's host keys as signers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Rebex.Net.Protocols.Ssh;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;



namespace Rebex.Net.Servers.Core
{
	class ServerSshHost : ServerModuleHost
	{
		/// <summary>
		/// Lock object for both the sessions dictionary and connectionId, which accept, close and
		/// enumeration threads touch concurrently.
		/// </summary>
		readonly object syncroot;
		readonly Server server;
		readonly Type serverType;
		/// <summary>
		/// Copied once here, so later changes to the server's KeyNegotiationPeriod do not reach
		/// sessions created by this host.
		/// </summary>
		readonly int keyNegotiationPeriod;
		
		/// <summary>
		/// Last id handed out; advanced only under syncroot and wrapped to 20 bits in OnAccepted.
		/// </summary>
		int connectionId;

		/// <summary>
		/// Passed to every new session provider and read live by HostingContext; the setter
		/// replaces null with a default instance.
		/// </summary>
		SshParameters sshParameters;
		/// <summary>
		/// Starts null because the constructor never assigns it; the property setter turns a null
		/// assignment into a fresh cache.
		/// </summary>
		DiffieHellmanParametersCache diffieHellmanParametersCache;
		
		/// <summary>
		/// Live sessions by connection id; a null value marks an id reserved while its provider and
		/// session are still being built.
		/// </summary>
		readonly Dictionary<int, ServerSession> sessions;
		readonly HostingContext context;
		readonly Dictionary<string, SshSubsystemModule> subsystems;

		public ServerSshHost(Server server) : base(server)
		{
			syncroot = new object();
			this.server = server;
			serverType = server.GetType();
			keyNegotiationPeriod = server.KeyNegotiationPeriod;
			sessions = new Dictionary<int, ServerSession>();
			sshParameters = new SshParameters();

			context = new HostingContext(server, this);
			subsystems = new Dictionary<string, SshSubsystemModule>();
		}

		/// <summary>
		/// Only SshSubsystemModule instances are accepted, keyed by SubsystemName. A duplicate name
		/// throws before base.Add, so a rejected module is never half-registered.
		/// </summary>
		protected internal override void Add(ServerModule module)
		{
			SshSubsystemModule subsystemModule = module as SshSubsystemModule;
			if (subsystemModule == null)
				throw new NotSupportedException(StringUtil.Format("The {0} module cannot be hosted as an SSH subsystem.", module.Name));

			if (subsystems.ContainsKey(subsystemModule.SubsystemName))
				throw new InvalidOperationException("Module of same kind is already bound.");

			subsystems.Add(subsystemModule.SubsystemName, subsystemModule);
			base.Add(module);
		}

		protected internal override bool Remove(ServerModule module)
		{
			// The subsystem entry is dropped only if the base list held the module; the cast
			// relies on Add having admitted subsystem modules only.
			bool removed = base.Remove(module);
			if (removed)
				subsystems.Remove(((SshSubsystemModule)module).SubsystemName);

			return removed;
		}

		internal DiffieHellmanParametersCache diffieHellmanCache
		{
			get
			{
				return diffieHellmanParametersCache;
			}
			
			set
			{
				diffieHellmanParametersCache = value ?? new DiffieHellmanParametersCache();
			}
		}

		internal SshParameters SshParameters
		{
			get
			{
				return sshParameters;
			}
			set
			{
				sshParameters = value ?? new SshParameters();
			}
		}

		/// <summary>
		/// Returns a snapshot taken under the lock, skipping reserved null slots, so callers can
		/// iterate without holding syncroot.
		/// </summary>
		internal override IEnumerable<ServerSession> GetSessions()
		{
			List<ServerSession> result = new List<ServerSession>();

			lock (syncroot)
			{
				foreach (ServerSession session in sessions.Values)
					if (session != null)
						result.Add(session);
			}

			return result;
		}

		/// <summary>
		/// Works on the snapshot because closing a session raises connectionClosing, which removes
		/// it from the dictionary; enumerating the dictionary directly would be modified mid-loop.
		/// </summary>
		internal override void CloseAllSessions()
		{
			foreach (ServerSession session in GetSessions())
				session.Close();
		}

		class HostingContext : IHostingContext, IAlgorithmParametersProvider
		{
			readonly Server server;
			readonly ServerSshHost host;

			public HostingContext(Server server, ServerSshHost host)
			{
				this.server = server;
				this.host = host;
			}
			

			/// <summary>
			/// Rejects key sizes outside the configured range. For example, with a minimum of 2048
			/// and a maximum of 8192, a request for 1024 returns false with empty parameters; 4096
			/// is served from the cache.
			/// </summary>
			bool IAlgorithmParametersProvider.CanLookupDh(int keySize, out DiffieHellmanParameters value)
			{
				SshParameters parameters = host.SshParameters;
				if (parameters.MinimumDiffieHellmanKeySize > keySize || parameters.GetMaximumDiffieHellmanKeySize() < keySize)
				{
					value = new DiffieHellmanParameters();
					return false;
				}

				value = host.diffieHellmanCache.GetDiffieHellmanParameters(keySize);
				return true;
			}

			int[] IAlgorithmParametersProvider.GetSupportedDhKeySizes()
			{
				return host.diffieHellmanCache.GetSupportedKeySizes(host.SshParameters.MinimumDiffieHellmanKeySize, host.SshParameters.GetMaximumDiffieHellmanKeySize());
			}

			/// <summary>
			/// Builds host key algorithm flags from two sources. Plain keys contribute their own
			/// algorithm. Keys carrying a certificate, and the leaf of each certificate chain,
			/// contribute certificate-based flags. SshParameters turns both sets into the
			/// advertised names.
			/// </summary>
			string[] IAlgorithmParametersProvider.GetBasicHostingSignatureAlgorithms()
			{
				SshParameters parameters = host.SshParameters;

				SshHostKeyAlgorithm basicAlgorithms = SshHostKeyAlgorithm.None;
				SshHostKeyAlgorithm certificateAlgorithms = SshHostKeyAlgorithm.None;
				int certificateRsaKeySize = 0;

				foreach (SshPrivateKey key in server.Keys)
				{
					Certificate cert = key.Certificate;
					if (cert == null)
					{
						basicAlgorithms |= key.KeyAlgorithm;
					}
					else
					{
						InspectCertificate(cert, ref certificateAlgorithms, ref certificateRsaKeySize);
					}
				}

				foreach (CertificateChain chain in server.Certificates)
				{
					Certificate cert = chain.LeafCertificate;
					if (cert == null)
						continue;

					InspectCertificate(cert, ref certificateAlgorithms, ref certificateRsaKeySize);
				}


				return parameters.GetHostKeyAlgorithms(basicAlgorithms, certificateAlgorithms, certificateRsaKeySize);
			}

			/// <summary>
			/// ORs the certificate's key type into the flags. ECDSA curves map to the NIST flag
			/// named in each case, and any other curve adds nothing. The RSA key size is
			/// overwritten, so the last RSA certificate inspected decides it.
			/// </summary>
			static void InspectCertificate(Certificate cert, ref SshHostKeyAlgorithm certificateAlgorithms, ref int certificateRsaKeySize)
			{
				KeyAlgorithm mainAlgorithm = cert.KeyAlgorithm;
				switch (mainAlgorithm)
				{
					case KeyAlgorithm.RSA:
						certificateAlgorithms |= SshHostKeyAlgorithm.RSA;
						certificateRsaKeySize = cert.GetKeySize();
						break;
					case KeyAlgorithm.ECDsa:
						switch (CurveHelper.GetCurveOid(cert.GetCurveParameters()))
						{
							case "1.2.840.10045.3.1.7":
								certificateAlgorithms |= SshHostKeyAlgorithm.ECDsaNistP256;
								break;
							case "1.3.132.0.34":
								certificateAlgorithms |= SshHostKeyAlgorithm.ECDsaNistP384;
								break;
							case "1.3.132.0.35":
								certificateAlgorithms |= SshHostKeyAlgorithm.ECDsaNistP521;
								break;
						}
						break;
					case KeyAlgorithm.DSA:
						certificateAlgorithms |= SshHostKeyAlgorithm.DSS;
						break;
				}
			}

			ISignerAlgorithm IAlgorithmParametersProvider.CreateHostingAlgorithm(string requestedAlgorithm)
			{
				// The adapter keeps whatever FindHostingKey returned, including null for an
				// unknown algorithm name.
				return new AuthenticationMethodDelegateAdapter(FindHostingKey(requestedAlgorithm), requestedAlgorithm);
			}

			/// <summary>
			/// Maps a negotiated wire name to host key flags. The x509v3 names add the Certificate
			/// flag, so only certificate-backed keys can match them. All RSA signature variants
			/// share one RSA key. Unknown names yield null.
			/// </summary>
			private SshPrivateKey FindHostingKey(string requestedAlgorithm)
			{
				switch(requestedAlgorithm)
				{
					case "rsa-sha2-512":
					case "rsa-sha2-256":
						return host.FindKey(SshHostKeyAlgorithm.RSA);

					case "x509v3-rsa2048-sha256":
					case "x509v3-sign-rsa":
					case "x509v3-sign-rsa-sha256@ssh.com":
						return host.FindKey(SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate);

					case "x509v3-ecdsa-sha2-nistp256":
						return host.FindKey(SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP256);

					case "x509v3-ecdsa-sha2-nistp384":
						return host.FindKey(SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP384);

					case "x509v3-ecdsa-sha2-nistp521":
						return host.FindKey(SshHostKeyAlgorithm.Certificate | SshHostKeyAlgorithm.ECDsaNistP521);

					case "ssh-rsa-sha256@ssh.com":
					case "ssh-rsa":
						return host.FindKey(SshHostKeyAlgorithm.RSA);

					case "x509v3-sign-dss":
						return host.FindKey(SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate);

					case "ssh-ed25519":
						return host.FindKey(SshHostKeyAlgorithm.ED25519);

					case "ecdsa-sha2-nistp256":
						return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP256);

					case "ecdsa-sha2-nistp384":
						return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP384);

					case "ecdsa-sha2-nistp521":
						return host.FindKey(SshHostKeyAlgorithm.ECDsaNistP521);

					case "ecdsa-sha2-1.3.132.0.10":
						return host.FindKey(SshHostKeyAlgorithm.ECDsaSecp256k1);

					case "ssh-dss":
						return host.FindKey(SshHostKeyAlgorithm.DSS);

					default:
						return null;
				}
			}

			/// <summary>
			/// Creates a separate KeyExchangeRouter for each key exchange, bound to the session the
			/// provider already carries.
			/// </summary>
			ISshKeyExchangeAlgorithm IHostingContext.CreateKeyExchangeAlgorithm(SessionProvider provider, EndPoint localEndPoint, string clientVersion, string serverVersion)
			{
				ServerSession session = (ServerSession)provider.Session;
				return new KeyExchangeRouter(server, host, session, localEndPoint, clientVersion, serverVersion);
			}

			bool IHostingContext.UseStrictKeyExchange
			{
				get { return host.SshParameters.UseStrictKeyExchange; }
			}

			IAlgorithmParametersProvider IHostingContext.GetAlgorithmParametersProvider()
			{
				return this;
			}

			string[] IAlgorithmParametersProvider.GetKeyExchangeSupportedAlgorithms()
			{
				return host.SshParameters.GetKeyExchangeSupportedAlgorithms(null);
			}

			SshSymmetricAlgorithm IAlgorithmParametersProvider.CreateSymmetricAlgorithm(string requestedProviderName, bool encrypt)
			{
				// A null name yields no cipher object rather than an exception.
				if (requestedProviderName == null)
					return null;

				var parameters = host.SshParameters;
				return new SshSymmetricAlgorithm(requestedProviderName, encrypt, parameters);
			}

			string[] IAlgorithmParametersProvider.GetEncryptionSupportedAlgorithms(string client2ServerAlgorithms)
			{
				return host.SshParameters.GetEncryptionSupportedAlgorithms(client2ServerAlgorithms);
			}

			SshMac IAlgorithmParametersProvider.CreateMac(string macProviderName)
			{
				return SshMac.FromString(macProviderName);
			}

			string[] IAlgorithmParametersProvider.GetSupportedMacAlgorithms(string client2ServerAlgorithms)
			{
				return host.SshParameters.GetSupportedMacAlgorithms(client2ServerAlgorithms);
			}

			/// <summary>
			/// The key exchange hash is picked from the algorithm family named in each case; names
			/// not listed return null.
			/// </summary>
			Security.Cryptography.HashingAlgorithm IAlgorithmParametersProvider.CreateKeyExchangeHashingAlgorithm(string algorithm)
			{
				switch (algorithm)
				{
					case "diffie-hellman-group-exchange-sha1":
					case "diffie-hellman-group1-sha1":
					case "diffie-hellman-group14-sha1":
						return new Security.Cryptography.HashingAlgorithm(Security.Cryptography.HashingAlgorithmId.SHA1);

					case "diffie-hellman-group14-sha256":
					case "diffie-hellman-group-exchange-sha256":
					case "ecdh-sha2-nistp256":
					case "ecdh-sha2-1.3.132.0.10":
					case "curve25519-sha256":
					case "curve25519-sha256@libssh.org":
						return new Security.Cryptography.HashingAlgorithm(Security.Cryptography.HashingAlgorithmId.SHA256);

					case "diffie-hellman-group15-sha512":
					case "diffie-hellman-group16-sha512":
					case "diffie-hellman-group17-sha512":
					case "diffie-hellman-group18-sha512":
					case "ecdh-sha2-nistp521":
						return new Security.Cryptography.HashingAlgorithm(Security.Cryptography.HashingAlgorithmId.SHA512);

					case "ecdh-sha2-nistp384":
						return new Security.Cryptography.HashingAlgorithm(Security.Cryptography.HashingAlgorithmId.SHA384);

					default:
						return null;
				}
			}

			string[] IAlgorithmParametersProvider.GetCompressionSupportedAlgorithms()
			{
				var parameters = host.SshParameters;
				var result = new List<string>();

				// "none" is always offered first; zlib is appended only when compression is
				// enabled.
				result.Add("none");

				if (parameters.Compression)
					result.Add("zlib");				// NOTE: zlib@openssh.com is NOT supported, only standard zlib

				return result.ToArray();
			}

			int? IAlgorithmParametersProvider.GetCompressionLevel(string compressionMethod)
			{
				// A compression level is reported only for "zlib"; "none" and any other method get
				// null.
				if (compressionMethod != "zlib")
					return null;

				var parameters = host.SshParameters;
				return parameters.CompressionLevel;
			}

			string[] IAlgorithmParametersProvider.GetPublicKeySupportedAlgorithms()
			{
				return host.SshParameters.GetPublicKeyAlgorithms();
			}
		}

		/// <summary>
		/// A null name defaults to "shell". On success errorMessage is cleared, even if the module
		/// set one. On failure the module's message is kept, and a generic one is used only when
		/// none was given. An unknown name produces a "not enabled" message instead.
		/// </summary>
		internal override SubsystemChannel startSubsystem(ServerUser serverUser, ServerSession session, string name, out string errorMessage)
		{
			if (name == null)
				name = "shell";

			SubsystemChannel subsystem = null;
			SshSubsystemModule subsystemModule;
			subsystems.TryGetValue(name, out subsystemModule);
			if (subsystemModule != null)
			{
				var subConsumer = new HostingSubsystemOperationConsumer(server, subsystemModule, this, session, serverUser);
				server.Log(LogLevel.Debug, serverType, session.Id, "Starting {0}({1}) subsystem.", subsystemModule.GetType().Name, subConsumer.subsystemHandle);
				subsystem = subsystemModule.start(subConsumer, out errorMessage);
			}
			else
			{
				errorMessage = "The '" + name + "' subsystem is not enabled.";
			}

			if (subsystem == null)
			{
				if (errorMessage == null)
					errorMessage = "Unable to initialize '" + name + "' subsystem.";
				server.Log(LogLevel.Debug, serverType, session.Id, "Rejected '{0}' subsystem.", name);
			}
			else
			{
				errorMessage = null;
			}

			return subsystem;
		}

		internal override bool tryAcceptReverseForward(ServerUser serverUser, ServerSession session, string remoteAddress, int remotePort)
		{
			// Reverse forwarding needs three things, checked in order: a TunnelingModule
			// registered under "tunneling", FileServerSettings with EnableReverseTunneling, and
			// the worker accepting the request. The first failing check stops the rest.
			subsystems.TryGetValue("tunneling", out SshSubsystemModule tunneling);

			return (tunneling is TunnelingModule) && (server.Settings is FileServerSettings && ((FileServerSettings)server.Settings).EnableReverseTunneling)
				&& ForwardingWorkers.tryAcceptReverseForward(server, serverUser, session, remoteAddress, remotePort);
		}

		internal override bool tryAcceptDirectForward(ServerUser serverUser, ServerSession session, Socket socket, out int channelHandle)
		{
			// The handle stays 0 unless the direct forward opens; a new handle is drawn only on
			// success.
			channelHandle = 0;
			subsystems.TryGetValue("tunneling", out SshSubsystemModule tunneling);

			if ((tunneling is TunnelingModule) && ForwardingWorkers.openDirectForward(server, serverUser, session, socket))
			{
				channelHandle = HostingSubsystemOperationConsumer.getHandle();
				return true;
			}
			return false;
		}

		internal override ReverseTunnelChannel openReverseTunnelingChannel(ServerSession session, Socket socket, int channelHandle)
		{
			// Without a TunnelingModule under "tunneling" no channel is created and null is
			// returned.
			subsystems.TryGetValue("tunneling", out SshSubsystemModule tunneling);

			if (tunneling is TunnelingModule)
			{
				server.Log(LogLevel.Debug, serverType, session.Id, "Starting {0}({1}) subsystem.", tunneling.GetType().Name, channelHandle);
				return new ReverseTunnelChannel("forwarded-tcpip", socket, channelHandle, server.LogWriter);
			}
			return null;
		}

		internal override bool requestReverseTunnel(ServerUser serverUser, ServerSession session, string remoteHost, int remotePort, Action<SubsystemChannel> callback)
		{
			subsystems.TryGetValue("tunneling", out SshSubsystemModule tunneling);

			if (tunneling is TunnelingModule)
			{
				// A fresh handle is drawn for the outgoing channel before the connect attempt; the
				// callback is handed to the worker unchanged.
				int channelHandle = HostingSubsystemOperationConsumer.getHandle();
				server.Log(LogLevel.Debug, serverType, session.Id, "Starting {0}({1}) subsystem.", tunneling.GetType().Name, channelHandle);
				return ForwardingWorkers.connect(server, serverUser, session, channelHandle, remoteHost, remotePort, callback);
			}

			server.Log(LogLevel.Debug, serverType, session.Id, "Rejected tunneling request to '{0}:{1}'. Tunneling not enabled.", remoteHost, remotePort);
			return false;
		}

		/// <summary>
		/// Runs in two stages. Setup failures only log and release the reserved id. After setup,
		/// blockingProcess runs the whole session on this thread. An exception from it releases the
		/// id, is logged, and ends the session.
		/// </summary>
		protected internal override void OnAccepted(Socket socket)
		{
			// Stays -1 if setup fails before an id is reserved; removing -1 in the catch is then a
			// no-op.
			int id = -1;
			EndPoint clientEP;
			SessionProvider provider;
			ServerSession session;
			try
			{
				clientEP = socket.RemoteEndPoint;

				server.Log(LogLevel.Debug, "Accepted connection from {0}.", clientEP);

				object context;
				string error;
				// A rejected connection is closed without touching the sessions dictionary or the
				// connection counter.
				if (!server.CanAcceptNewSession(clientEP, socket.LocalEndPoint, out context, out error))
				{
					if (server.LogWriter != null && server.LogWriter.Accepts(LogLevel.Debug))
					{
						if (string.IsNullOrEmpty(error))
							server.Log(LogLevel.Debug, "Rejecting connection from {0}.", clientEP);
						else
							server.Log(LogLevel.Debug, "Rejecting connection from {0} ({1}).", clientEP, error.Replace("\r\n", " ").Replace("\n", " "));
					}
					socket.Close();
					return;
				}

				lock (syncroot)
				{
					do
					{
						// Ids wrap within 20 bits: after 0xFFFFF the next value is (0xFFFFF + 1) &
						// 0xFFFFF = 0. The loop skips ids still held by live or reserved sessions.
						connectionId = (connectionId + 1) & 0xFFFFF;
					} while (sessions.ContainsKey(connectionId));

					id = connectionId;
					// Reserving the id before leaving the lock keeps a concurrent accept from
					// taking it while the provider is built outside the lock.
					sessions.Add(id, null); // reserve place while we create new handler
				}
				provider = newSessionProvider(socket, id);
				if (provider == null)
					throw new NotSupportedException("Unsupported protocol.");
				
				session = new ServerSession(provider);
				session.Context = context;
				// The provider must point back at its session, because connectionClosing and
				// CreateKeyExchangeAlgorithm read provider.Session.
				provider.Session = session;

				lock (syncroot)
				{
					// Replaces the null reservation, so GetSessions starts returning this session
					// from here on.
					sessions[id] = session;
				}
			}
			catch (Exception exception)
			{
				server.Log(LogLevel.Info, "Error while initializing session: {0}", exception);

				lock (syncroot)
				{
					sessions.Remove(id);
				}
				return;
			}


			try
			{
				server.Log(LogLevel.Info, serverType, id, "Started on connection from {0}.", clientEP);
				provider.platformLogWriter = server.LogWriter;
				// Subscribed before blockingProcess so a close during processing is seen by
				// connectionClosing.
				provider.connectionClosing += connectionClosing;
				provider.blockingProcess();
			}
			catch (Exception exception)
			{
				lock (syncroot)
				{
					sessions.Remove(id);
				}

				SocketException socketException = exception as SocketException;
				int socketErrorCode = socketException == null ? 0 : socketException.GetErrorCode();

				// These two socket error codes are logged as a client abort without an error
				// report; any other failure is also passed to LogError.
				if (socketErrorCode == 10053
					|| socketErrorCode == 10054)
				{
					server.Log(LogLevel.Info, serverType, id, "Connection from {0} aborted by client before negotiation.", clientEP);
				}
				else
				{
					server.Log(LogLevel.Info, serverType, id, "Connection from {0} failed before negotiation: {1}",
						clientEP, exception);

					server.LogError(session, serverType, exception);
				}
				server.OnSessionEnded(session);
			}
		}

		/// <summary>
		/// Finds the session through the sender provider and its connectionId.
		/// </summary>
		private void connectionClosing(object sender, SshAsynchronousOperationEventArgs<Exception> e)
		{
			SessionProvider provider = (SessionProvider)sender;

			ServerSession session = (ServerSession)provider.Session;
			int id = provider.connectionId;

			lock (syncroot)
			{
				// Removal doubles as a once-only guard: if the id is already gone, this handler
				// has already run or setup cleanup removed it, so nothing is logged and
				// OnSessionEnded is not repeated.
				if (sessions.Remove(id) == false)
					return; // kind of race condition. provider is closing twice..
			}
			
			Exception ex = e.Result;
			SshException sshEx = ex as SshException;
			// A closing exception is reported as an error unless it is an SshException marked
			// IsSafe; a null result means a normal close.
			if (ex != null)
			{
				if (sshEx == null || sshEx.IsSafe == false)
					server.LogError(session, serverType, e.Result);
			}

			server.Log(LogLevel.Info, serverType, id, "Closed connection from {0}.", session.ClientEndPoint);
			server.OnSessionEnded(session);
		}

		/// <summary>
		/// Settings are copied into each provider at creation, so later changes apply only to new
		/// connections.
		/// </summary>
		private SessionProvider newSessionProvider(Socket socket, int connectionId)
		{
			return new SshSessionProvider(socket, serverType, keyNegotiationPeriod, connectionId, context, sshParameters)
			{
				banner = server.Settings.Banner,
				maxFailedAttempts = server.Settings.MaxAuthenticationAttempts,
				maxTransferredBytes = server.Settings.MaxSessionTransferredBytes,
				maxSessionDuration = server.Settings.MaxSessionDuration,
				maxMessageIdleTime = server.Settings.MaxIdleDuration,
				maxAuthenticationDuration = server.Settings.MaxAuthenticationDuration,
				keepAliveIgnored = server.Settings.IgnoreKeepAlive,
				keepAlivePeriod = server.Settings.KeepAlivePeriod,
				enableBitvise = server.Settings.enableBitvise,
				ignoreBitviseWSize = server.Settings.ignoreBitviseWSize,
			};
		}

		/// <summary>
		/// A request carrying the Certificate flag first has that flag stripped. For example,
		/// RSA|Certificate sets needsCertificate and searches for RSA: plain keys are skipped, keys
		/// whose certificate certifies an RSA host key match, and then CertificateKeys are tried.
		/// Without the flag, only certificate-less keys with exactly equal KeyAlgorithm match. The
		/// first match wins; otherwise the result is null.
		/// </summary>
		private SshPrivateKey FindKey(SshHostKeyAlgorithm requestedType)
		{
			bool needsCertificate = ((requestedType & SshHostKeyAlgorithm.Certificate) == SshHostKeyAlgorithm.Certificate);
			requestedType &= ~SshHostKeyAlgorithm.Certificate;

			foreach (SshPrivateKey privateKey in server.Keys)
			{
				Certificate certificate = privateKey.Certificate;

				if (certificate == null)
				{
					// non-cert are matched to alg name

					if (needsCertificate)
						continue;

					if (privateKey.KeyAlgorithm != requestedType)
						continue;

					return privateKey;
				}

				// we need to match algorithms in certificate

				if (needsCertificate && certificate.IsCertifyingHostKey(requestedType))
					return privateKey;
			}

			if (needsCertificate)
			{
				foreach (SshPrivateKey key in server.CertificateKeys)
				{
					if (key.Certificate.IsCertifyingHostKey(requestedType))
						return key;
				}
			}

			return null;
		}

		/// <summary>
		/// Binds one private key to the negotiated algorithm name, so the same RSA key produces
		/// blobs and signatures in whichever RSA variant the client chose.
		/// </summary>
		sealed class AuthenticationMethodDelegateAdapter : ISignerAlgorithm
		{
			readonly SshPrivateKey privateKey;
			readonly string requestedAlgorithm;

			public AuthenticationMethodDelegateAdapter(SshPrivateKey privateKey, string requestedAlgorithm)
			{
				this.privateKey = privateKey;
				this.requestedAlgorithm = requestedAlgorithm;
			}


			byte[] ISignerAlgorithm.GetPublicKeyBlob()
			{
				return privateKey.GetPublicKeyBlob(requestedAlgorithm);
			}
			byte[] ISignerAlgorithm.CreateSignature(byte[] hash)
			{
				// The hash is signed under the requested algorithm name; the third argument is
				// always false here.
				return privateKey.CreateSignature(hash, requestedAlgorithm, false);
			}
		}
	}
}
