using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using obdevio;

namespace Rebex.Security.Certificates.Ocsp
{
	/// <summary>
	/// A validated OCSP response from a responder.
	/// </summary>
	internal class OcspResponse : obdevio.IDerSerializable
	{
		private OcspResponseStatus responseStatus;
		private obdevio.oumqw statusValue;
		/// <summary>
		/// Null when the response carries no body. That is allowed for every status except Success.
		/// </summary>
		private obdevio.wpgcr responseBytes;

		/// <summary>
		/// Gets the status of the response being represented.
		/// </summary>
		/// <value>
		/// The status of the response being represented.
		/// </value>
		public OcspResponseStatus Status
		{
			get { return responseStatus; }
		}

		/// <summary>
		/// Gets the ASN.1 encoded OCSP response from the responder.
		/// </summary>
		/// <value>
		/// The ASN.1 encoded OCSP response from the responder.
		/// </value>
		internal fvxke BasicResponse
		{
			get
			{
				if (responseBytes == null) return null;
				return responseBytes.huyek;
			}
		}

		internal uuqav egmhe
		{
			get
			{
				if (BasicResponse == null) return null;
				return BasicResponse.odkbv;
			}
		}


		internal OcspResponse()
		{
		}

		internal OcspResponse(OcspResponseStatus status, fvxke response)
		{
			// A successful response must carry a body. Other statuses may be built without one.
			if (status == OcspResponseStatus.Success && response == null)
			{
				throw new ArgumentException("OcspResponse cannot be null if OcspResponseStatus.Success was specified.", "response");
			}
			responseStatus = status;
			statusValue = new obdevio.oumqw((int)status);
			if (response != null)
			{
				responseBytes = new obdevio.wpgcr(response);
			}
		}

		internal OcspResponse(OcspResponseStatus status)
		{
			responseStatus = status;
			statusValue = new obdevio.oumqw((int)status);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OcspResponse"/> class.
		/// </summary>
		/// <param name="status">The response status.</param>
		/// <param name="responder">The responder certificate.</param>
		/// <param name="producedAt">The timestamp when the response was produced.</param>
		/// <param name="responses">The list of single responses.</param>
		/// <param name="extensions">OCSP extensions.</param>
		public OcspResponse(OcspResponseStatus status, Certificate responder, DateTime producedAt, OcspSingleResponseCollection responses, params OcspExtension[] extensions)
			: this(status, CreateBasicResponse(responder, producedAt, responses, extensions))
		{
		}

		private static fvxke CreateBasicResponse(Certificate responder, DateTime producedAt, OcspSingleResponseCollection responses, OcspExtension[] extensions)
		{
			// The responder's subject name and SHA-1 are used when building the body with the
			// responder certificate.
			return new fvxke(new ayjge(responder, SignatureHashAlgorithm.SHA1), responder.GetSubject(), producedAt, responses, extensions);
		}


		void obdevio.IDerSerializable.OnAddComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			obdevio.DerDecoder.UpdateTag(obdevio.GeneralTag.Sequence, tag, constructed);
		}

		obdevio.IDerSerializable obdevio.IDerSerializable.CreateInnerComponent(obdevio.GeneralTag tag, bool constructed, int index)
		{
			switch (index)
			{
				case 0:
					statusValue = new obdevio.oumqw();
					return statusValue;

				case 0x10000:
					responseBytes = new obdevio.wpgcr();
					return new obdevio.ftrmn(responseBytes, 0);
			}
			return null;
		}

		void obdevio.IDerSerializable.OnComponentsRead()
		{
			if (statusValue == null)
			{
				throw new System.Security.Cryptography.CryptographicException("OcspResponseStatus not found in OcspResponse.");
			}
			// A missing integer maps to -1 rather than 0, so an absent value is never read as the
			// status whose value is 0.
			responseStatus = (OcspResponseStatus)statusValue.krppu.GetValueOrDefault(-1L);
			// Only a successful response is required to carry a body.
			if (responseStatus == OcspResponseStatus.Success && responseBytes == null)
			{
				throw new System.Security.Cryptography.CryptographicException("ResponseBytes not found in OcspResponse.");
			}
		}

		void obdevio.IDerSerializable.OnComponentValue(byte[] data, int start, int length)
		{
		}

		void obdevio.IDerSerializable.Encode(obdevio.DerSerializer serializer)
		{
			if (responseBytes == null)
			{
				serializer.WriteAll(statusValue);
			}
			else
			{
				serializer.WriteAll(statusValue, new obdevio.ftrmn(responseBytes, 0));
			}
		}

		/// <summary>
		/// Returns DER encoding of this OCSP response instance.
		/// </summary>
		/// <returns>
		/// The DER encoding of this OCSP response instance.
		/// </returns>
		public byte[] Encode()
		{
			return DerSerializer.gbmca(this);
		}


		/// <summary>
		/// Returns null instead of throwing when the data cannot be parsed. Only
		/// CryptographicException is caught, so other errors from the stream still propagate.
		/// </summary>
		internal static OcspResponse Parse(Stream input, rxcgq logger = null)
		{
			try
			{
				var instance = new OcspResponse();
				using (var target = new DerDecoder(instance))
				{
					input.CopyTo(target);
				}
				return instance;
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				if (logger != null)
				{
					pixba.rhdju(logger, LogLevel.Error, "OCSP", "Unable to parse OCSP response: {0}", ex);
				}
				return null;
			}
		}

		/// <summary>
		/// Decides who signed the response. If the first embedded certificate qualifies as a
		/// delegated signer, its checks give the result. Otherwise the response must be signed by
		/// issuer itself. A zero status means success. BasicResponse is dereferenced without a null
		/// check, so the response must have a body.
		/// </summary>
		internal ValidationStatus ValidateSignature(Certificate issuer, DateTime? validationTime, bool checkEffectiveDate, rxcgq logger)
		{
			logger = logger ?? ajcby.qtvww;
			var signatureAlgorithm = BasicResponse.pvpqq;
			// An unsupported signature algorithm is reported before any signer is examined.
			if (signatureAlgorithm.minrl(false) == SignatureAlgorithmId.Unsupported)
			{
				return ValidationStatus.UnsupportedSignatureAlgorithm;
			}
			// The loop body runs at most once, since the step sets the list to null. Each break
			// skips the delegated signer and falls through to the issuer signature check.
			for (var signerCertificates = BasicResponse.iulgy; signerCertificates != null && signerCertificates.Count > 0; signerCertificates = null)
			{
				var status = default(ValidationStatus);
				var certificate = signerCertificates[0];
				var enhancedUsage = certificate.GetEnhancedUsage();
				// A signer without the OCSP signing extended usage is ignored, not rejected. The
				// issuer may still have signed the response.
				if (enhancedUsage == null || Array.IndexOf(enhancedUsage, "1.3.6.1.5.5.7.3.9") < 0)
				{
					logger.merxt(LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - no OcspSigning key usage.");
					break;
				}
				// The signer must be issued by the authority named as the issuer's subject.
				if (!certificate.GetIssuer().Equals(issuer.GetSubject()))
				{
					logger.merxt(LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - not issued by same authority.");
					break;
				}
				// If a second certificate is embedded and hjpcn.hqdoh does not accept the issuer
				// key against its key, the embedded list is validated as a chain. Otherwise the
				// signer must be signed directly by issuer.
				if (signerCertificates.Count > 1 && !hjpcn.hqdoh(issuer.GetPublicKey(), signerCertificates[1].GetPublicKey()))
				{
					var certificateChain = new CertificateChain(signerCertificates.ToArray());
					// The chain is validated without revocation checking.
					var validationResult = certificateChain.Validate(ValidationOptions.SkipRevocationCheck);
					if (!validationResult.Valid)
					{
						pixba.jcltf(logger, LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - chain is not valid (0x{0:X8} - {1}).", new object[]
						{
							validationResult.NativeErrorCode,
							validationResult.Status
						});
						break;
					}
				}
				else if (!certificate.xtbaf(issuer))
				{
					logger.merxt(LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - certificate signature is not valid.");
					break;
				}
				// Both branches only log. The delegated signer's revocation status is not checked,
				// whether or not ocsp-nocheck is present.
				if (certificate.Extensions.Any((CertificateExtension p) => p.Oid == "1.3.6.1.5.5.7.48.1.5"))
				{
					logger.merxt(LogLevel.Debug, "OCSP", "Skipping revocation check of delegated OCSP signer (due to 'ocsp-nocheck' extension).");
				}
				else
				{
					var authorityInfoAccess = certificate.GetAuthorityInfoAccess();
					var crlDistributionPoints = certificate.GetCrlDistributionPoints();
					pixba.jcltf(logger, LogLevel.Debug, "OCSP", "Skipping revocation check of delegated OCSP signer ('ocsp-nocheck' extension not found). Issued with AuthorityInfoAccess: {0}, CRL points: {1}.", new object[]
					{
						(authorityInfoAccess == null) ? "<null>" : authorityInfoAccess.Count.ToString(),
						(crlDistributionPoints == null) ? "<null>" : crlDistributionPoints.Count.ToString()
					});
				}
				// If the accepted signer did not sign the response, the issuer signature check
				// follows.
				if (!BasicResponse.vbvhv(certificate))
				{
					logger.merxt(LogLevel.Debug, "OCSP", "Ignoring delegated OCSP signer - response signature is not valid.");
					break;
				}
				// Without validationTime no time check is done. A time outside the signer's
				// validity adds TimeNotValid instead of rejecting. The start date is checked only
				// when checkEffectiveDate is set, but expiry is always checked.
				if (validationTime != null)
				{
					var value = jmlxy.keexx(validationTime.Value);
					if (checkEffectiveDate && value < jmlxy.keexx(certificate.GetEffectiveDate()))
					{
						status |= ValidationStatus.TimeNotValid;
					}
					if (value > jmlxy.keexx(certificate.GetExpirationDate()))
					{
						status |= ValidationStatus.TimeNotValid;
					}
				}
				// Once a delegated signer is accepted it decides the result, and the issuer
				// signature is not checked.
				return status;
			}
			// Reached when no certificate is embedded or the delegated signer was ignored.
			if (BasicResponse.vbvhv(issuer))
			{
				return default(ValidationStatus);
			}
			return ValidationStatus.SignatureNotValid;
		}
	}
}
