/*
 * Classifies an encoded private key by its outer DER sequence, without decoding any key values.
 * TryParse runs the decoder once over this object, and CreateInnerComponent records each
 * component's tag and the running component count. TryParse then sorts the key by that tag pattern
 * into encrypted PKCS#8, PKCS#8, or traditional DSA or RSA.
 */
using System;
using Rebex;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;

namespace obdevio
{
	/// <summary>
	/// Detects the format and key algorithm of an encoded private key.
	/// </summary>
	internal class PrivateKeyInfo2 : IDerSerializable
	{
		/// <summary>
		/// Only the first four component tags are stored; later components still raise
		/// componentCount, which is all the classification needs beyond index 2.
		/// </summary>
		private GeneralTag[] tags = new GeneralTag[4];
		/// <summary>
		/// Holds the highest component index seen plus one, so it equals the number of components
		/// once decoding ends.
		/// </summary>
		private int componentCount;

		public static bool TryParse(byte[] data, int start, out PrivateKeyInfo.Format format, out KeyAlgorithm keyAlgorithm, out string version)
		{
			PrivateKeyInfo2 keyInfo = new PrivateKeyInfo2();
			DerDecoder.Read(keyInfo, data, 0, start);

			// The out values are set only after decoding, so they are never assigned if the read
			// throws.
			version = null;
			keyAlgorithm = KeyAlgorithm.Unsupported;
			format = PrivateKeyInfo.Format.Unknown;

			if (keyInfo.tags[0] != GeneralTag.Integer)
			{
				// A non-integer first component followed by exactly one more: an OCTET STRING
				// second is read as encrypted PKCS#8, and a BIT STRING second returns true with
				// the format left Unknown.
				if (keyInfo.componentCount == 2)
				{
					if (keyInfo.tags[1] == GeneralTag.OctetString)
					{
						format = PrivateKeyInfo.Format.EncryptedPkcs8;
						keyAlgorithm = KeyAlgorithm.Unsupported;
						return true;
					}
					else if (keyInfo.tags[1] == GeneralTag.BitString)
					{
						format = PrivateKeyInfo.Format.Unknown;
						keyAlgorithm = KeyAlgorithm.Unsupported;
						return true;
					}
				}
			}
			else if (keyInfo.componentCount >= 3)
			{
				if (keyInfo.tags[1] == GeneralTag.Integer)
				{
					// Three leading integers mean a traditional key, but only component counts of
					// 6 (DSA) or 9 and up (RSA) succeed; any other count falls through to false
					// with format already set to Traditional.
					if (keyInfo.tags[2] != GeneralTag.Integer)
						return false;

					version = String.Empty;
					format = PrivateKeyInfo.Format.Traditional;

					if (keyInfo.componentCount == 6)
					{
						keyAlgorithm = KeyAlgorithm.DSA;
						return true;
					}
					else if (keyInfo.componentCount >= 9)
					{
						keyAlgorithm = KeyAlgorithm.RSA;
						return true;
					}
				}
				else if (keyInfo.tags[2] == GeneralTag.OctetString)
				{
					format = PrivateKeyInfo.Format.Pkcs8;
					keyAlgorithm = KeyAlgorithm.Unsupported;
					return true;
				}
			}
			return false;
		}

		void IDerSerializable.OnAddComponent(GeneralTag tag, bool constructed, int index)
		{
			DerDecoder.UpdateTag(GeneralTag.Sequence, tag, constructed);
		}

		IDerSerializable IDerSerializable.CreateInnerComponent(GeneralTag tag, bool constructed, int index)
		{
			// Returning null builds no child object; only the tag and the count are kept.
			componentCount = index + 1;
			if (index < tags.Length)
				tags[index] = tag;
			return null;
		}

		void IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void IDerSerializable.OnComponentsRead()
		{
		}

		public void Encode(DerSerializer serializer)
		{
		}
	}
}
