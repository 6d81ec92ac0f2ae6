/*
 * Holds the TLS error message texts as string constants, referenced through the type name. Entries
 * containing {0}, {1} or {2} are composite format strings that need formatting before use; without
 * it the braces appear literally in the message. The rest are complete sentences used as they
 * stand.
 */
namespace Rebex.Net
{
	/// <summary>
	/// Not declared static, but the private constructor at the end of the class still keeps it from
	/// being instantiated.
	/// </summary>
	internal class TlsMessages
	{
		public const string ParametersInUse = "Cannot change parameters that are being used for a socket at the moment.";
		/// <summary>
		/// {0} completes the method name, so formatting with "Receive" yields "EndReceive was
		/// already called for this operation."
		/// </summary>
		public const string EndAlreadyCalled = "End{0} was already called for this operation.";
		public const string OnlyStreamSockets = "Only stream sockets are supported.";
		public const string NonBlockingNotSupported = "Non-blocking sockets are not supported.";
		public const string OnlyTcpSockets = "Only TCP sockets are supported.";
		public const string CannotListenOnSecuredSocket = "Unable to listen on a secured socket.";
		public const string SocketAlreadySecured = "Socket is already secured.";
		public const string SocketNotSecured = "Socket has not been secured yet.";
		public const string SessionAlreadyCached = "This session was already added into session cache.";
		public const string SecureCommunicationException = "An exception in secure communication has occurred.";
		public const string ProtocolVersionNotAllowed = "TLS/SSL protocol version not specified or not allowed.";
		public const string ServerVersionNotEnabled = "Server is trying to use a version of TLS/SSL protocol that is not enabled at the client.";
		public const string ServerVersionNotSupported = "Server is trying to use a version of TLS/SSL protocol that is not supported by the client.";
		public const string ServerCurveNotSupported = "Server is trying to use a curve that is not supported by the client.";
		/// <summary>
		/// {0} is inserted between "use" and "protocol", so the value should read naturally as a
		/// protocol name in that position.
		/// </summary>
		public const string ServerProtocolNotEnabled = "Server is trying to use {0} protocol that is not enabled at the client.";
		public const string ServerVersionTooHigh = "Server is trying to use a higher version of the TLS/SSL protocol that requested by the client.";
		public const string ClientVersionNotEnabled = "Client is trying to use a version of TLS/SSL protocol that is not enabled at the server.";
		/// <summary>
		/// Same shape as ServerProtocolNotEnabled, with the roles of client and server swapped.
		/// </summary>
		public const string ClientProtocolNotEnabled = "Client is trying to use {0} protocol that is not enabled at the server.";
		public const string UnsupportedProtocolVersion = "Unsupported TLS/SSL protocol version.";
		public const string UnsupportedCipherSuite = "Unsupported cipher suite.";
		public const string UnexpectedCipherSuite = "Unexpected cipher suite.";
		public const string UnsupportedMacAlgorithm = "Unsupported MAC algorithm.";
		public const string UnsupportedAlgorithm = "Unsupported algorithm.";
		public const string UnexpectedAlgorithm = "Unexpected algorithm.";
		public const string UnsupportedEntity = "Unsupported entity.";
		public const string UnsupportedKey = "Unsupported key.";
		public const string UnexpectedInput = "Unexpected input.";
		public const string RenegotiationRejected = "Renegotiation rejected by the remote connection end.";
		public const string SecureRenegotiationFailure = "Secure renegotiation failure.";
		public const string NegotiationFailure = "Negotiation failure.";
		public const string OnlyPkcs1ClientAuthentication = "Only PKCS #1 padding scheme is supported for client certificate authentication in TLS 1.2.";
		public const string MissingChangeCipherSpec = "Received Finished, but the preceding ChangeCipherSpec was missing.";
		public const string UnknownHandshakeMessage = "Received unknown handshake message.";
		/// <summary>
		/// {0} names the message, so "Finished" gives "Invalid Finished message."
		/// </summary>
		public const string InvalidMessage = "Invalid {0} message.";
		public const string InvalidSessionId = "Message with invalid SessionID.";
		public const string InvalidFinishedVerifyData = "Invalid Finished verify data.";
		public const string NoSupportedCipher = "Client provided no supported cipher.";
		public const string AllCipherSuitesDisabled = "All usable cipher suites have been disabled.";
		public const string AllNamedGroupsDisabled = "All usable named groups have been disabled.";
		public const string AllSignatureAlgorithmsDisabled = "All usable signature algorithms have been disabled.";
		public const string ClientSupportsOnlySsl2 = "Client only supports the deprecated SSL 2.0 protocol";
		/// <summary>
		/// {0} is whatever was received, placed just before the closing period.
		/// </summary>
		public const string ReceivedUnexpected = "Received unexpected {0}.";
		public const string UnencryptedApplicationData = "Received unencrypted application data.";
		public const string Ssl2MessageReceived = "Received unsupported and deprecated SSL 2.0 message.";
		public const string ClosedByRemoteEnd = "Connection was closed by the remote connection end.";
		public const string SocketClosed = "Socket was closed.";
		/// <summary>
		/// Like EndAlreadyCalled, {0} is appended to "End" to form the method name.
		/// </summary>
		public const string InvalidEndArgument = "Invalid argument for End{0} method.";
		public const string CertificateVerifierException = "An exception occurred in certificate verifier.";
		public const string CertificateRequestHandlerException = "An exception occurred in certificate request handler.";
		/// <summary>
		/// {0} starts the sentence, so a value such as "Server" yields "Server certificate was
		/// rejected by the verifier because it is bad ..."; the other certificate messages below
		/// follow the same pattern.
		/// </summary>
		public const string CertificateBad = "{0} certificate was rejected by the verifier because it is bad (certificate is corrupt, contains signatures that do not verify correctly, etc.).";
		public const string CertificateInvalidKeyUsage = "{0} certificate was rejected by the verifier because of invalid key usage.";
		public const string CertificateUnsupported = "{0} certificate was rejected by the verifier because it is unsupported.";
		public const string CertificateRevoked = "{0} certificate was rejected by the verifier because it is revoked.";
		public const string CertificateExpired = "{0} certificate was rejected by the verifier because it has expired.";
		public const string CertificateUnknownAuthority = "{0} certificate was rejected by the verifier because of an unknown certificate authority.";
		/// <summary>
		/// Takes three arguments in order: the certificate's side for {0}, the certificate's common
		/// name for {1} and the host name for {2}. If formatted with fewer than three arguments,
		/// String.Format throws a FormatException.
		/// </summary>
		public const string CertificateNameMismatch = "{0} certificate was rejected by the verifier because the certificate's common name '{1}' does not match the hostname '{2}'.";
		public const string CertificateOtherProblem = "{0} certificate was rejected by the verifier because of other problem.";
		/// <summary>
		/// Here {0} comes after "the" in mid-sentence, so a lowercase value fits the text better
		/// than a capitalized one.
		/// </summary>
		public const string RevocationCheckFailed = "Unable to perform revocation check of the {0} certificate.";
		public const string CertificateSignatureAlgorithmNotSupported = "{0} certificate signature algorithm is not supported on this platform.";
		/// <summary>
		/// Unlike CertificateNameMismatch, this message takes no format arguments.
		/// </summary>
		public const string HostNameUnknown = "Certificate's common name could not be verified because the target host name is unknown.";
		/// <summary>
		/// {0} names the message that was received; ReceivedFromServer below has the same shape for
		/// the other side.
		/// </summary>
		public const string ReceivedFromClient = "Received {0} from a client.";
		public const string ReceivedFromServer = "Received {0} from a server.";
		public const string ServerCertificateMissing = "Received ServerHelloDone, but the certificate was not received from the server.";
		public const string UnexpectedAnonymousCertificate = "Received unexpected server certificate while negotiating anonymous cipher.";
		public const string UnsuitableServerCertificate = "Received unsuitable server certificate.";
		public const string HandshakeAlreadyPending = "Received ServerHelloDone, but another handshake is already pending.";
		public const string ServerKeyExchangeSignatureInvalid = "Unable to verify ServerKeyExchange signature.";
		public const string ServerKeyExchangeMissing = "ServerKeyExchange message was not sent by the server.";
		public const string InvalidExportableKeyLength = "Invalid key length for exportable cipher.";
		/// <summary>
		/// Complete sentence with no placeholders, used as is.
		/// </summary>
		public const string SilentUnprotectNotPossible = "Silent unprotect is not possible at the moment, because sending or receiving is in progress.";
		public const string OperationTimedOut = "The operation was not completed within the specified time limit.";
		public const string TimeoutOutOfRange = "Timeout is out of range of valid values.";
		public const string ChainEmpty = "The chain is empty.";
		public const string ChainWithoutPrivateKey = "The first certificate in the chain does not have an associated private key.";
		public const string OperationNotSupportedOnSocket = "The operation is not supported on the underlying socket type.";
		public const string WeakDiffieHellmanPrime = "Ephemeral Diffie-Hellman prime received from the server is considered weak.";
		public const string UnsupportedCurve = "Unsupported curve.";
		public const string ServerCertificateWithoutPrivateKey = "Specified server certificate has no associated private key.";
		public const string ServerCertificateNotSpecified = "Server certificate was not specified.";
		public const string InvalidExtensionData = "Invalid extension data.";
		public const string InvalidServerNameExtension = "ClientHello.ServerName extension is invalid.";
		public const string InvalidClientAlpnExtension = "ClientHello.ApplicationLayerProtocolNegotiation extension is invalid.";
		public const string InvalidServerAlpnExtension = "ServerHello.ApplicationLayerProtocolNegotiation extension is invalid.";
		/// <summary>
		/// ReceiveInProgress and SendInProgress are plain texts with no placeholders, one for each
		/// direction of transfer.
		/// </summary>
		public const string ReceiveInProgress = "Another Receive operation is in progress.";
		public const string SendInProgress = "Another Send operation is in progress.";
		public const string InvalidCertificateStatus = "Invalid CertificateStatus data.";
		public const string OcspParseException = "An exception occured while parsing OCSP response.";
		public const string RequiresTls13 = "This operation requires TLS 1.3 or higher.";
		public const string RequiresServerTls13 = "This operation requires server-side TLS 1.3 socket.";
		/// <summary>
		/// {0} leads the sentence in the same way as the other certificate rejection messages.
		/// </summary>
		public const string CertificateOcspUnacceptable = "{0} certificate was rejected by the verifier because the OCSP response is unacceptable.";

		/// <summary>
		/// Private, so the class only serves as a container for its constants.
		/// </summary>
		private TlsMessages()
		{
		}
	}
}
