/*
 * Server side of SSH user authentication. ProcessPacket turns each request into a check by the
 * kwncl authenticator that gzndg creates for the current user and service name. It supports
 * password, keyboard-interactive, public key and none. Each handler sends success, partial
 * success, or failure listing the methods still left. It returns false only after full success,
 * and CreateAuthenticatedService then builds the next service for that user. Rejected passwords,
 * signatures and interactive answers count down remainingAttempts, and the banner is sent once
 * before the first answer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Rebex;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh;
using Rebex.Net.Servers;
using Rebex.Security.Cryptography;

namespace obdevio
{
	// Handles the user authentication portion of a ssh session.
	internal partial class SshUserAuthentication : SshUserAuthenticationBase
	{
		private readonly fqwhi sshSession;

		private readonly gzndg authenticatorFactory;

		private readonly SspiAuthenticationContext authenticationContext;

		private kwncl authenticator;

		private string userName;

		private string serviceName;

		private List<string> remainingMethods;

		private zqame authenticatedUser;

		private wpglb interactiveAuthenticator;

		private int remainingAttempts;

		private bool bannerSent;

		private string banner;

		/// <summary>
		/// Strips carriage returns and outer whitespace, then ends the text with one newline. Null,
		/// empty or whitespace-only text means no banner. Example: " Hi\r\n" becomes "Hi\n".
		/// </summary>
		public void SetBanner(string text)
		{
			if (text != null)
			{
				text = text.Replace("\r", "").Trim();
			}
			if (string.IsNullOrEmpty(text))
			{
				banner = null;
				return;
			}
			banner = text + "\n";
		}

		/// <summary>
		/// Valid only after a full success has set authenticatedUser.
		/// </summary>
		public override jmyos CreateAuthenticatedService()
		{
			if (authenticatedUser == null)
			{
				throw new SshException(true, znfqx.nbsre, "Not authenticated yet.");
			}
			return sshSession.ntpqz(serviceName, authenticatedUser);
		}

		public override string UserName => userName;

		public SshUserAuthentication(fqwhi session, gzndg provider, SspiAuthenticationContext context)
		{
			sshSession = session;
			authenticatorFactory = provider;
			authenticationContext = context;
			// A setting of zero or below means 32767 attempts.
			remainingAttempts = session.syamf;
			if (remainingAttempts <= 0)
			{
				remainingAttempts = 32767;
			}
		}

		/// <summary>
		/// Returns true while authentication continues. ltrii is accepted only during a
		/// keyboard-interactive exchange, and any other message throws.
		/// </summary>
		public override bool ProcessPacket(elgps messageType, nkeyj reader)
		{
			switch (messageType)
			{
			case elgps.bfove:
			{
				xrwap request = new xrwap(reader);
				return ProcessRequest(request);
			}
			case elgps.ltrii:
				if (interactiveAuthenticator != null)
				{
					jukgp response = new jukgp(reader);
					return ProcessInfoResponse(response);
				}
				break;
			}
			throw new SshException(true, znfqx.snapp, "Unexpected packet.");
		}

		private bool ProcessRequest(xrwap request)
		{
			EndPoint remoteEndPoint = sshSession.wxfgn.naevz;
			// A new user or service name discards the authenticator, any interactive exchange and
			// the remaining method list. The same pair keeps them, so methods already passed stay
			// removed.
			if (userName != request.kldko || serviceName != request.kjgwq)
			{
				authenticator = authenticatorFactory.nybbb(sshSession, remoteEndPoint, request.kjgwq, request.kldko);
				if (authenticator == null)
				{
					throw new SshException(true, znfqx.nbsre, "Authentication is not possible.");
				}
				userName = request.kldko;
				serviceName = request.kjgwq;
				if (interactiveAuthenticator != null)
				{
					interactiveAuthenticator.jcmyz();
					interactiveAuthenticator = null;
				}
				sshSession.pqkri(LogLevel.Debug, "Starting authentication as '{0}' for '{1}'.", userName, serviceName);
				remainingMethods = new List<string>(authenticator.sqxky());
			}
			if (!authenticator.nodsp())
			{
				throw new SshException(true, znfqx.msbmj, "Unsupported service.");
			}
			if (!bannerSent)
			{
				if (banner != null)
				{
					sshSession.iseau(new diimh(banner));
				}
				bannerSent = true;
			}
			string methodName = request.qbvor;
			// A method no longer in the remaining list is replaced by an empty name before
			// dispatch.
			if (methodName != null && !remainingMethods.Contains(methodName))
			{
				methodName = "";
			}
			switch (methodName)
			{
			case MethodPassword:
			{
				string password = request.gkwse;
				// When a new password is supplied, it is changed first and the login then checks
				// the new one. A refused change counts as a failed attempt.
				if (request.vsabv != null)
				{
					string newPassword = request.vsabv;
					if (!authenticator.lnnzb(password, newPassword))
					{
						break;
					}
					sshSession.pqkri(LogLevel.Debug, "Password changed for '{0}'.", userName);
					password = newPassword;
				}
				zsbdq result = authenticator.ahswp(password);
				if (result == null)
				{
					sshSession.pqkri(LogLevel.Debug, "Invalid password for '{0}'.", userName);
					break;
				}
				// The passed method is dropped, so later failure replies no longer offer it.
				remainingMethods.Remove(MethodPassword);
				if (result.kbkhe)
				{
					sshSession.pqkri(LogLevel.Debug, "Partially authenticated '{0}'.", userName);
					sshSession.iseau(new rqaze(true, result.emtip));
					return true;
				}
				authenticatedUser = result.jeihi;
				sshSession.iseau(new qfmaa());
				return false;
			}
			case MethodKeyboardInteractive:
				// Falls back to PasswordPromptAuthenticator when the authenticator offers no
				// interactive handler of its own.
				interactiveAuthenticator = authenticator.syyed();
				if (interactiveAuthenticator == null)
				{
					interactiveAuthenticator = new PasswordPromptAuthenticator(authenticator, serviceName, userName);
				}
				SendInfoRequest();
				return true;
			case MethodPublicKey:
			{
				// Some algorithms depend on optional runtime crypto support. Unknown or
				// unsupported ones get a failure that does not count as an attempt.
				SshHostKeyAlgorithm algorithm = SshPublicKey.xpmoe(request.zrjzg);
				bool supported;
				switch (algorithm)
				{
				case SshHostKeyAlgorithm.DSA:
				case SshHostKeyAlgorithm.RSA:
				case SshHostKeyAlgorithm.Certificate:
					supported = true;
					break;
				case SshHostKeyAlgorithm.ED25519:
					supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112");
					break;
				case SshHostKeyAlgorithm.ECDsaNistP256:
				case SshHostKeyAlgorithm.ECDsaNistP384:
					supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7");
					break;
				case SshHostKeyAlgorithm.ECDsaNistP521:
					supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35");
					break;
				case SshHostKeyAlgorithm.ECDsaSecp256k1:
					supported = AsymmetricKeyAlgorithm.IsSupported(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.10");
					break;
				default:
					supported = false;
					break;
				}
				if (!supported)
				{
					SendFailure();
					return true;
				}
				byte[] keyData = request.kfscw;
				SshPublicKey sshPublicKey;
				if (algorithm == SshHostKeyAlgorithm.Certificate)
				{
					sshPublicKey = SshPublicKey.bcmnd(keyData, request.zrjzg);
					// A certificate algorithm must yield a key with a certificate, and a plain key
					// must match the named algorithm; otherwise the request throws.
					if (sshPublicKey?.GetCertificate() == null)
					{
						throw new SshException(true, znfqx.snapp, "Unexpected key algorithm.");
					}
				}
				else
				{
					sshPublicKey = new SshPublicKey(keyData);
					if (sshPublicKey.KeyAlgorithm != algorithm)
					{
						throw new SshException(true, znfqx.snapp, "Unexpected key algorithm.");
					}
				}
				byte[] signature = request.mkezh;
				// Without a signature the request is only a query. An acceptable key is answered
				// with nfgcf, which echoes the algorithm and key.
				if (signature == null)
				{
					if (!authenticator.hfjwd(sshPublicKey))
					{
						SendFailure();
						return true;
					}
					sshSession.iseau(new nfgcf(request.zrjzg, keyData));
					return true;
				}
				// Rebuilds the data the client must have signed, in this order: the bytes of
				// sshSession.qoplt, byte 50, user, service, method name, true, algorithm name and
				// key blob. Any change in order or content makes every signature check fail.
				nkeyj writer = new nkeyj();
				writer.hypse(sshSession.qoplt);
				writer.acmzq(50);
				writer.usrgg(userName);
				writer.usrgg(serviceName);
				writer.usrgg(request.qbvor);
				writer.vkqpo(true);
				writer.usrgg(request.zrjzg);
				writer.hypse(keyData);
				byte[] signedData = writer.jwjwk();
				zsbdq result = authenticator.crbpi(sshPublicKey, signedData, signature, request.zrjzg);
				if (result == null)
				{
					sshSession.pqkri(LogLevel.Debug, "Unable to authenticate '{0}' using a private key.", userName);
					break;
				}
				remainingMethods.Remove(MethodPublicKey);
				if (result.kbkhe)
				{
					sshSession.pqkri(LogLevel.Debug, "Partially authenticated '{0}'.", userName);
					sshSession.iseau(new rqaze(true, result.emtip));
					return true;
				}
				authenticatedUser = result.jeihi;
				sshSession.iseau(new qfmaa());
				return false;
			}
			// none succeeds only if lfzrh yields a user. Otherwise it sends a failure without
			// counting an attempt.
			case MethodNone:
				authenticatedUser = authenticator.lfzrh();
				if (authenticatedUser == null)
				{
					SendFailure();
					return true;
				}
				sshSession.iseau(new qfmaa());
				return false;
			// A null method name counts as a failed attempt.
			case null:
				break;
			default:
				SendFailure();
				return true;
			}
			RegisterFailedAttempt();
			return true;
		}

		private void SendFailure()
		{
			// Failure reply with the partial flag false and the still-remaining methods.
			sshSession.iseau(new rqaze(false, remainingMethods.ToArray()));
		}

		/// <summary>
		/// Decrements first, so with 3 attempts the third failure throws instead of replying.
		/// </summary>
		private void RegisterFailedAttempt()
		{
			remainingAttempts--;
			if (remainingAttempts <= 0)
			{
				throw new SshException(true, true, znfqx.nbsre, "Too many authentication attempts.");
			}
			SendFailure();
		}

		/// <summary>
		/// A rejected response counts as a failed attempt. An accepted one with no result yet means
		/// another round of prompts, such as the code prompt after the password.
		/// </summary>
		private bool ProcessInfoResponse(jukgp response)
		{
			if (!interactiveAuthenticator.tjrgo(response.tcinx))
			{
				sshSession.pqkri(LogLevel.Debug, "Response from '{0}' not accepted.", userName);
				RegisterFailedAttempt();
				return true;
			}
			zsbdq result = interactiveAuthenticator.pokyf();
			if (result == null)
			{
				SendInfoRequest();
				return true;
			}
			remainingMethods.Remove(MethodKeyboardInteractive);
			if (result.kbkhe)
			{
				sshSession.pqkri(LogLevel.Debug, "Partially authenticated '{0}'.", userName);
				sshSession.iseau(new rqaze(true, result.emtip));
				return true;
			}
			authenticatedUser = result.jeihi;
			sshSession.iseau(new qfmaa());
			return false;
		}

		private void SendInfoRequest()
		{
			interactiveAuthenticator.oxsjb(out var name, out var instruction, out var prompts, out var echoes);
			sshSession.iseau(new qxibm(name, instruction, prompts, echoes));
		}

		/// <summary>
		/// Keyboard-interactive exchange built on password checking. The first round asks for the
		/// password. If the user's FileServerUser supplies a code verifier through simvu, a second
		/// round asks for that code before pokyf releases the result.
		/// </summary>
		private class PasswordPromptAuthenticator : wpglb
		{
			private readonly kwncl authenticationProvider;

			private readonly string serviceName;

			private readonly string userName;

			private bool passwordPrompted;

			private zsbdq authenticationResult;

			private Func<string, bool?> verifyCode;

			private IDictionary<string, object> promptParameters;

			public PasswordPromptAuthenticator(kwncl authenticationProvider, string serviceName, string userName)
			{
				this.authenticationProvider = authenticationProvider;
				this.serviceName = serviceName;
				this.userName = userName;
			}

			void wpglb.oxsjb(out string name, out string instruction, out string[] prompts, out bool[] echoes)
			{
				// While a verifier is pending, the prompt texts come from the user's parameters,
				// with defaults. After the password prompt has been shown, all outputs are null.
				// The first call shows a single non-echoed Password prompt.
				if (verifyCode != null)
				{
					name = GetParameter("name") as string ?? "";
					instruction = GetParameter("instruction") as string ?? "Verification code:";
					prompts = new string[1] { GetParameter("prompt") as string ?? "Enter code:" };
					object echo = GetParameter("echo");
					echoes = new bool[1] { echo is bool && (bool)echo };
				}
				else if (passwordPrompted)
				{
					name = null;
					instruction = null;
					prompts = null;
					echoes = null;
				}
				else
				{
					passwordPrompted = true;
					name = "";
					instruction = "";
					prompts = new string[1] { "Password: " };
					echoes = new bool[1];
				}
			}

			private object GetParameter(string key)
			{
				if (promptParameters == null || !promptParameters.TryGetValue(key, out var value))
				{
					value = null;
				}
				return value;
			}

			zsbdq wpglb.pokyf()
			{
				// No result is released while a code is still pending, so ProcessInfoResponse
				// sends another info request.
				return verifyCode == null ? authenticationResult : null;
			}

			bool wpglb.tjrgo(string[] responses)
			{
				if (verifyCode != null)
				{
					if (responses.Length != 1)
					{
						return false;
					}
					string code = responses[0];
					// The verifier returns true to accept, false to reject and clear the password
					// result, or null to accept the response and prompt again.
					bool? verified = verifyCode(code);
					if (verified == true)
					{
						verifyCode = null;
						return true;
					}
					if (verified == false)
					{
						authenticationResult = null;
						verifyCode = null;
						return false;
					}
					return true;
				}
				// Only one password answer is taken; once a result exists, further password
				// answers are refused.
				if (responses.Length != 1 || authenticationResult != null)
				{
					return false;
				}
				string password = responses[0];
				authenticationResult = authenticationProvider.ahswp(password);
				if (authenticationResult != null)
				{
					zqame context = authenticationResult.jeihi;
					if (context != null)
					{
						FileServerUser fileServerUser = context.tltrq() as FileServerUser;
						if (fileServerUser != null)
						{
							Func<Func<string, bool?>> verifierFactory = fileServerUser.simvu;
							if (verifierFactory != null)
							{
								verifyCode = verifierFactory();
								if (verifyCode != null)
								{
									promptParameters = fileServerUser.ekmqy;
								}
							}
						}
					}
				}
				return authenticationResult != null;
			}

			/// <summary>
			/// Clears all pending state; ProcessRequest calls it when the user or service changes.
			/// </summary>
			void wpglb.jcmyz()
			{
				authenticationResult = null;
				verifyCode = null;
				promptParameters = null;
			}
		}
	}
}
