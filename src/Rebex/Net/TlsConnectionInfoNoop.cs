/*
 * Implements ITlsConnectionInfo as one shared object whose every property accessor and method
 * throws an InvalidOperationException. The message tells the caller to register an
 * ITlsConnectionInfo implementation in the TLS connection scoped services, so any read or write
 * through this object fails loudly.
 */
using System;

using Rebex.Net.Tls13;
using wstin;

namespace Rebex.Net
{
	internal class TlsConnectionInfoNoop : ITlsConnectionInfo
	{
		private const string ServiceSetupHint = 
			"You should register ITlsConnectionInfo implementation in the TLS connection scoped services.";

		/// <summary>
		/// The single shared instance; the private constructor below keeps other code from creating
		/// more.
		/// </summary>
		public static readonly TlsConnectionInfoNoop Instance = new TlsConnectionInfoNoop();

		private TlsConnectionInfoNoop()
		{
		}

		public Optional<TlsVersion> Version 
		{ 
			get => throw CreateNotSupportedException();
			set => throw CreateNotSupportedException();
		}

		public Optional<TlsCipher> Cipher 
		{
			get => throw CreateNotSupportedException();
			set => throw CreateNotSupportedException();
		}

		/// <summary>
		/// Getter-only, so only reading can throw here.
		/// </summary>
		public LocklessStack<TlsAlertPayload> AlertMessagesReceived => throw CreateNotSupportedException();

		public TlsAlertPayload LastAlertMessageSent
		{
			get => throw CreateNotSupportedException();
			set => throw CreateNotSupportedException();
		}

		public bool IsPreSharedKeyResumption => throw CreateNotSupportedException();
		public string ApplicationLayerProtocol
		{
			get => throw CreateNotSupportedException();
			set => throw CreateNotSupportedException();
		}

		public ReadOnlyMemory<byte> ExporterMasterSecret
		{
			get => throw CreateNotSupportedException();
			set => throw CreateNotSupportedException();
		}

		public int MissingConfigurationTemporaryVariable
		{
			get => throw CreateNotSupportedException();
			set => throw CreateNotSupportedException();
		}

		public int? FragmentLimit
		{
			get => throw CreateNotSupportedException();
			set => throw CreateNotSupportedException();
		}

		public bool ShouldProceedWithTransparentPendingHandshakeCompletion() => throw CreateNotSupportedException();

		public bool ShouldDowngradeRequestsToHttp11() => throw CreateNotSupportedException();

		/// <summary>
		/// A new exception is built on every call rather than cached, so separate throws never
		/// share one exception object.
		/// </summary>
		private static InvalidOperationException CreateNotSupportedException()
		{
			return new InvalidOperationException(ServiceSetupHint);
		}
	}
}
