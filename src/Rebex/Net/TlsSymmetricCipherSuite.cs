using System;

using Rebex.Net.Tls13;
using wstin;

namespace Rebex.Net
{
	/// <summary>
	/// Represents TLS 1.3 cipher suite.
	/// </summary>
	public sealed class TlsSymmetricCipherSuite : IComparable, IEquatable<TlsSymmetricCipherSuite>
	{
		/// <summary>
		/// These constants are the upper-case names the constructor produces, so
		/// ToStandardTls13CipherSuite can match on them directly.
		/// </summary>
		internal const string TLS_AES_128_GCM_SHA256_Name = "TLS_AES_128_GCM_SHA256";
		internal const string TLS_AES_256_GCM_SHA384_Name = "TLS_AES_256_GCM_SHA384";
		internal const string TLS_CHACHA20_POLY1305_SHA256_Name = "TLS_CHACHA20_POLY1305_SHA256";

		/// <summary>
		/// TLS_AES_128_GCM_SHA256.
		/// </summary>
		public static TlsSymmetricCipherSuite TLS_AES_128_GCM_SHA256 => s_aes128GcmSha256;
		/// <summary>
		/// TLS_AES_256_GCM_SHA384.
		/// </summary>
		public static TlsSymmetricCipherSuite TLS_AES_256_GCM_SHA384 => s_aes256GcmSha384;
		/// <summary>
		/// TLS_CHACHA20_POLY1305_SHA256.
		/// </summary>
		public static TlsSymmetricCipherSuite TLS_CHACHA20_POLY1305_SHA256 => s_chaChaPoly1305Sha256;

		/// <summary>
		/// The shared instances are built through the public constructor, so they compare equal to
		/// any suite created from the same name in any letter case.
		/// </summary>
		private static readonly TlsSymmetricCipherSuite s_aes128GcmSha256 = new TlsSymmetricCipherSuite(TLS_AES_128_GCM_SHA256_Name);
		private static readonly TlsSymmetricCipherSuite s_aes256GcmSha384 = new TlsSymmetricCipherSuite(TLS_AES_256_GCM_SHA384_Name);
		private static readonly TlsSymmetricCipherSuite s_chaChaPoly1305Sha256 = new TlsSymmetricCipherSuite(TLS_CHACHA20_POLY1305_SHA256_Name);

		private string m_name;

		/// <summary>
		/// Initializes instance of TlsSymmetricCipherSuite.
		/// </summary>
		/// <param name="name">Name of the Cipher Suite</param>
		public TlsSymmetricCipherSuite(string name)
		{
			// Null and empty names are rejected here, so Name is never null or empty afterwards
			// and the other members can use it without checks.
			if (name == null)
				throw new ArgumentNullException(nameof(name));
			if (Utils.IsEmpty(name))
				throw new ArgumentException("String cannot have zero length.", nameof(name));
			// The name is stored upper-cased with the invariant culture, so
			// "tls_aes_128_gcm_sha256" becomes "TLS_AES_128_GCM_SHA256" and matches the switch
			// cases and the shared instances.
			Name = name.ToUpperInvariant();
		}

		/// <summary>
		/// Gets the name of the cipher suite.
		/// </summary>
		public string Name
		{
			get => m_name;
			private set => m_name = value;
		}

		/// <summary>
		/// Maps only the three known names to the protocol value; any other name gives an empty
		/// Optional instead of throwing.
		/// </summary>
		internal Optional<StandardCipherSuite> ToStandardTls13CipherSuite()
		{
			switch (Name)
			{
				case TLS_AES_128_GCM_SHA256_Name:
					return StandardCipherSuite.TLS_AES_128_GCM_SHA256;
				case TLS_AES_256_GCM_SHA384_Name:
					return StandardCipherSuite.TLS_AES_256_GCM_SHA384;
				case TLS_CHACHA20_POLY1305_SHA256_Name:
					return StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256;
				default:
					return Optional<StandardCipherSuite>.Empty;
			}
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			// Equal suites always have the same hash: Name is upper-cased on construction, so the
			// case-insensitive Equals never pairs names whose hashes differ.
			return Name.GetHashCode();
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return Name;
		}

		/// <inheritdoc />
		public int CompareTo(object obj)
		{
			// Ordinal order on the upper-cased names; null or any other type counts as smaller, so
			// this instance sorts after it and the method returns 1.
			return obj is TlsSymmetricCipherSuite other ? String.Compare(Name, other.Name, StringComparison.Ordinal) : 1;
		}

		/// <summary>
		/// Returns whether TlsCipherSuite equals to the specified object.
		/// </summary>
		/// <param name="other">TlsCipherSuite to compare.</param>
		/// <returns>true if other is a TlsCipherSuite equal to this instance; otherwise false.</returns>
		public bool Equals(TlsSymmetricCipherSuite other)
		{
			if (object.ReferenceEquals(other, null))
				return false;
			if (object.ReferenceEquals(this, other))
				return true;
			// Case is ignored here as well, so equality does not rely on the upper-casing done in
			// the constructor.
			return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns whether TlsCipherSuite equals to the specified object.
		/// </summary>
		/// <param name="obj">TlsCipherSuite to compare.</param>
		/// <returns>true if obj is a TlsCipherSuite equal to this instance; otherwise false.</returns>
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(obj, null))
				return false;
			if (object.ReferenceEquals(this, obj))
				return true;
			TlsSymmetricCipherSuite other = obj as TlsSymmetricCipherSuite;
			if (other != null)
				return this.Equals(other);
			return false;
		}

		/// <summary>
		/// Checks whether left is equal to right.
		/// </summary>
		/// <param name="left">Left value to compare.</param>
		/// <param name="right">Right value to compare.</param>
		/// <returns>Returns true if Left is equal to Right; otherwise false.</returns>
		public static bool operator ==(TlsSymmetricCipherSuite left, TlsSymmetricCipherSuite right)
		{
			// object.Equals handles null on either side, so comparing two nulls gives true and
			// never throws.
			return object.Equals(left, right);
		}

		/// <summary>
		/// Checks whether left is not equal to right.
		/// </summary>
		/// <param name="left">Left value to compare.</param>
		/// <param name="right">Right value to compare.</param>
		/// <returns>Returns true if Left is not equal to Right; otherwise false.</returns>
		public static bool operator !=(TlsSymmetricCipherSuite left, TlsSymmetricCipherSuite right)
		{
			return !object.Equals(left, right);
		}
	}
}
