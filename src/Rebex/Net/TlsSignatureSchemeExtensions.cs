/*
 * Parses a signature scheme name, ignoring case, into a TlsSignatureScheme. Returns an empty
 * Optional for null, empty or unrecognized input.
 */
using System;

using wstin;

namespace Rebex.Net
{
	internal static class TlsSignatureSchemeExtensions
	{
		public static Optional<TlsSignatureScheme> ToTlsSignatureScheme(this string value)
		{
			// This check runs first because calling ToLowerInvariant on null would throw.
			if (String.IsNullOrEmpty(value))
				return Optional<TlsSignatureScheme>.Empty;

			// Invariant lowercasing lets "ECDSA_SHA1" and "Ecdsa_Sha1" both reach the "ecdsa_sha1"
			// case without culture-specific casing rules.
			string valueNormalized = value.ToLowerInvariant();

			switch (valueNormalized)
			{
				case "ed25519":
					// The enum value converts implicitly to Optional.
					return TlsSignatureScheme.Ed25519;
				case "ed448":
					return TlsSignatureScheme.Ed448;

				case "dsa_sha1":
					return TlsSignatureScheme.DsaSha1;
				case "ecdsa_sha1":
					return TlsSignatureScheme.EcdsaSha1;
				case "rsa_pkcs1_sha1":
					return TlsSignatureScheme.RsaPkcs1Sha1;

				case "rsa_pkcs1_sha256":
					return TlsSignatureScheme.RsaPkcs1Sha256;
				case "rsa_pkcs1_sha384":
					return TlsSignatureScheme.RsaPkcs1Sha384;
				case "rsa_pkcs1_sha512":
					return TlsSignatureScheme.RsaPkcs1Sha512;

				case "ecdsa_secp256r1_sha256":
					return TlsSignatureScheme.EcdsaSecp256r1Sha256;
				case "ecdsa_secp384r1_sha384":
					return TlsSignatureScheme.EcdsaSecp384r1Sha384;
				case "ecdsa_secp521r1_sha512":
					return TlsSignatureScheme.EcdsaSecp521r1Sha512;

				// Input is not trimmed, so " ed25519" ends up here.
				default:
					return Optional<TlsSignatureScheme>.Empty;
			}
		}
	}
}
